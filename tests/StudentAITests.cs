/*
 * A BaseAI that logs each stat purchase and counts its starts and decisions lets these tests check
 * the 20-point budget, the ban on buying after configuration, the half-second decision cycle, and
 * that an exception thrown in ExecuteAI is logged without stopping the match.
 */
using System;
using System.Collections.Generic;
using AIGame.Core;
using Xunit;

namespace AIGame.Tests
{
    /// <summary>Records what the student API answers it, and throws once asked to.</summary>
    public class StudentAI : BaseAI
    {
        /// <summary>
        /// Static, so the tests can read them after the game creates the agent; each test resets
        /// the ones it relies on first.
        /// </summary>
        public static readonly List<bool> Allocations = new List<bool>();
        public static int Starts, Executions;
        public static bool Throw;

        protected override void ConfigureStats()
        {
            Allocations.Add(AllocateStat(StatType.Speed, 2.5f));         // costs 3
            Allocations.Add(AllocateStat(StatType.DodgeCooldown, -5f));  // negative: refused
            Allocations.Add(AllocateStat(StatType.VisionRange, 10f));    // 13
            Allocations.Add(AllocateStat(StatType.ProjectileRange, 7.2f)); // 21: refused
            Allocations.Add(AllocateStat(StatType.ReloadSpeed, 7f));     // 20
            Allocations.Add(AllocateStat(StatType.DodgeCooldown, 0.1f)); // 21: refused
        }

        protected override void StartAI()
        {
            Starts++;
            // StartAI runs after configuration, so this seventh purchase must be refused and
            // logged.
            Allocations.Add(AllocateStat(StatType.Speed, 0f));           // after configuration: refused
        }

        protected override void ExecuteAI()
        {
            Executions++;
            if (Throw) throw new InvalidOperationException("student bug");
        }
    }

    [RegisterFactory("Student")]
    public class StudentFactory : AgentFactory
    {
        protected override Type[] GetAgentTypes() => new[] { typeof(StudentAI) };
    }

    // The student AI's stat budget, its start and its decisions.
    public class StudentAITests
    {
        [Fact]
        public void StatsAreBoughtWithinTwentyPointsThenTheAIStartsOnceAndDecidesEveryHalfSecond()
        {
            // Static values outlive a test, so they are reset before a new game.
            StudentAI.Allocations.Clear();
            StudentAI.Starts = StudentAI.Executions = 0;
            StudentAI.Throw = false;
            using var game = new Game();
            game.Start("Student", "NONE", 1);
            var ai = game.Team<StudentAI>(AIGame.Core.Team.Red)[0];

            // One entry per AllocateStat call, in order: three accepted buys, the negative and two
            // over-budget buys refused, then the late one from StartAI.
            Assert.Equal(new[] { true, false, true, false, true, false, false }, StudentAI.Allocations);
            Assert.Equal(3.5f, ai.NavMeshAgent.speed, 3);
            Assert.Equal(101f, ai.VisionRange, 3);
            // ProjectileRange stays at 1 because its buy was refused.
            Assert.Equal(1f, ai.ProjectileRange, 3);
            Assert.Contains(game.Log, line => line.Contains("CHEAT ATTEMPT: Cannot allocate stats after configuration phase"));

            Game.Run(5f);
            Assert.Equal(1, StudentAI.Starts);
            // Five seconds at one decision per half second gives 10; 9 allows for when the first
            // one lands.
            Assert.InRange(StudentAI.Executions, 9, 10);
        }

        [Fact]
        public void AnExceptionInStudentCodeIsLoggedAndTheGameGoesOn()
        {
            StudentAI.Executions = 0;
            StudentAI.Throw = true;
            using var game = new Game();
            game.Start("Student", "NONE", 1);

            Game.Run(1.1f);
            StudentAI.Throw = false;
            Assert.Contains(game.Log, line => line.Contains("Unexpected exception in ExecuteAI(): student bug"));
            Game.Run(1f);
            // Across the 2.1 s the AI keeps deciding after the exception, four or five times.
            Assert.InRange(StudentAI.Executions, 4, 5);
        }
    }
}
