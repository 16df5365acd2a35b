using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AIGame.Core;
using AIGame.Example;
using UnityEngine;
using Xunit;

// The game has singletons and static registries, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AIGame.Tests
{
    /// <summary>
    /// One game per test: the example's arena loaded on the stand-in, with its own PlayerPrefs file
    /// and its log kept for reading.
    /// </summary>
    public sealed class Game : IDisposable
    {
        public const float Dt = Program.Dt;
        public readonly Arena Arena;
        public readonly List<string> Log = new List<string>();
        readonly string prefs = Path.Combine(Path.GetTempPath(), $"aigame-prefs-{Guid.NewGuid():N}.txt");

        public Game(params (string key, object value)[] settings)
        {
            Host.PrintLog = false;
            Host.Logged = (type, line) => Log.Add(line);
            Host.PlayerPrefsPath = prefs;
            UnityEngine.Random.InitState(7);
            foreach (var (key, value) in settings)
                if (value is string text) PlayerPrefs.SetString(key, text); else PlayerPrefs.SetFloat(key, (float)value);
            Arena = Arena.Load();
            Host.Step(Dt);
        }

        public GameManager Manager => Arena.GameManager;

        /// <summary>Starts a match from the start menu, and runs the frame in which the agents start.</summary>
        public void Start(string red, string blue, int agents)
        {
            Program.StartMatch(Arena, red, blue, agents.ToString());
            Host.Step(Dt);
        }

        /// <summary>Starts one puppet a side and hands back both.</summary>
        public (PuppetAI red, PuppetAI blue) Duel()
        {
            Start("Puppet", "Puppet", 1);
            return (Team<PuppetAI>(AIGame.Core.Team.Red)[0], Team<PuppetAI>(AIGame.Core.Team.Blue)[0]);
        }

        public T[] Team<T>(Team team) where T : BaseAI =>
            BaseAI.All.OfType<T>().Where(a => a.MyDetectable.TeamID == team).OrderBy(a => a.AgentID).ToArray();

        public static void Run(float seconds, Func<bool> until = null) => Host.Run(seconds, Dt, until);

        public static void Place(Component agent, Vector3 position, Vector3 facing)
        {
            agent.transform.position = position;
            agent.transform.rotation = Quaternion.LookRotation(facing);
        }

        /// <summary>Throws the thrower's team ball at the target from one metre away.</summary>
        public void HitWithBall(Component target, Agent thrower)
        {
            var prefab = thrower.MyDetectable.TeamID == AIGame.Core.Team.Red ? Arena.RedBall : Arena.BlueBall;
            Vector3 from = target.transform.position + target.transform.forward * 1.2f + Vector3.up * 1.5f;
            var ball = UnityEngine.Object.Instantiate(prefab, from, Quaternion.identity);
            ball.GetComponent<Ball>().Parent = thrower.MyDetectable;
            ball.GetComponent<Rigidbody>().linearVelocity = -target.transform.forward * 10f;
            Run(0.3f);
        }

        public static void Tap(KeyCode key)
        {
            Host.Press(key);
            Host.Step(Dt);
            Host.Release(key);
            Host.Step(Dt);
        }

        public void Dispose()
        {
            Host.Unload();
            Host.Logged = null;
            if (File.Exists(prefs)) File.Delete(prefs);
        }
    }

    /// <summary>A test team that does nothing by itself: the test moves it through the student API.</summary>
    public class PuppetAI : BaseAI
    {
        public readonly List<string> Events = new List<string>();

        protected override void ConfigureStats()
        {
            AllocateStat(StatType.Speed, 5);
            AllocateStat(StatType.VisionRange, 5);
            AllocateStat(StatType.ProjectileRange, 5);
            AllocateStat(StatType.ReloadSpeed, 5);
        }

        protected override void StartAI()
        {
            EnemyEnterVision += () => Events.Add("enemy+");
            EnemyExitVision += () => Events.Add("enemy-");
            FriendlyEnterVision += () => Events.Add("ally+");
            PowerUpEnterVision += () => Events.Add("powerup+");
            FlagEnter += team => Events.Add("flag+" + team);
            BallDetected += ball => Events.Add("ball");
            Death += () => Events.Add("death");
            Respawned += () => Events.Add("respawn");
        }

        protected override void ExecuteAI() { }

        public bool Consume(int id) => TryConsumePowerup(id);
        public FlagCarrier Carrier => MyFlagCarrier;
    }

    [RegisterFactory("Puppet")]
    public class PuppetFactory : AgentFactory
    {
        protected override Type[] GetAgentTypes() => new[] { typeof(PuppetAI) };
    }
}
