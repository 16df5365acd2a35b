/*
 * Registers test factories by name and checks that starting a match spawns each side from its
 * factory: the count, the order of types, names, spawn positions and UI. It also checks what
 * happens when a factory gives no types, a type outside BaseAI, or no prefab.
 */
using System;
using System.Linq;
using AIGame.Core;
using UnityEngine;
using Xunit;

namespace AIGame.Tests
{
    /// <summary>
    /// Empty subclasses, so the order in which types are spawned can be told apart.
    /// </summary>
    public class AlphaAI : PuppetAI { }
    public class BetaAI : PuppetAI { }

    [RegisterFactory("Pair")]
    public class PairFactory : AgentFactory
    {
        protected override Type[] GetAgentTypes() => new[] { typeof(AlphaAI), typeof(BetaAI) };
    }

    [RegisterFactory("Empty")]
    public class EmptyFactory : AgentFactory
    {
        protected override Type[] GetAgentTypes() => new Type[0];
    }

    [RegisterFactory("Wrong")]
    public class WrongFactory : AgentFactory
    {
        protected override Type[] GetAgentTypes() => new[] { typeof(AlphaAI), typeof(string) };
    }

    // Starting a match spawns each chosen factory's team.
    public class SpawnTests
    {
        [Fact]
        public void StartGameSpawnsTheCountAskedWithTypesInTurnNamedAndPlaced()
        {
            using var game = new Game();
            // Pair hands out its two types in turn, so three agents come out Alpha, Beta, Alpha.
            game.Start("Pair", "Puppet", 3);

            var red = game.Team<PuppetAI>(Team.Red);
            Assert.Equal(new[] { typeof(AlphaAI), typeof(BetaAI), typeof(AlphaAI) }, red.Select(a => a.GetType()));
            Assert.Equal(3, game.Team<PuppetAI>(Team.Blue).Length);
            foreach (var agent in red)
            {
                Assert.Equal($"(RED)Pair_{agent.AgentID}", agent.name);
                // The point is lifted 0.1 m so that an agent standing on the spawn floor counts as
                // inside its bounds.
                Assert.True(game.Arena.RedSpawn.bounds.Contains(agent.transform.position + Vector3.up * 0.1f));
                Assert.Equal(agent.MyName, agent.GetComponentInChildren<TMPro.TMP_Text>().text);
            }
            Assert.Equal(3, game.Arena.RedPortraits.childCount);
            // Six name tags: three per team.
            Assert.Equal(6, game.Arena.NameCanvas.transform.childCount);
        }

        [Theory]
        [InlineData("Empty", "returned no types")]
        [InlineData("Wrong", "does not inherit from BaseAI")]
        public void AFactoryWithoutValidTypesSpawnsNoneAndLogsWhy(string factory, string why)
        {
            using var game = new Game();
            // Wrong still lists AlphaAI, yet the test expects the whole blue team to be empty, not
            // one agent.
            game.Start("Puppet", factory, 2);

            Assert.Empty(game.Team<BaseAI>(Team.Blue));
            Assert.Equal(2, game.Team<BaseAI>(Team.Red).Length);
            Assert.Contains(game.Log, line => line.Contains(why));
        }

        [Fact]
        public void ANullPrefabSpawnsNone()
        {
            using var game = new Game();
            // Even with two agents per team asked for, a null prefab yields none.
            game.Manager.AgentsPerTeam = 2;
            Assert.Empty(new PairFactory().GetAgents(null));
        }
    }
}
