// The example's stand-in for a student's team: one factory and one AI that use the student API as a
// student would.
using System;
using AIGame.Core;
using UnityEngine;

namespace AIGame.Example
{
    [RegisterFactory("Sample")]
    public class SampleFactory : AgentFactory
    {
        protected override Type[] GetAgentTypes() => new[] { typeof(SampleAI) };
    }

    /// <summary>
    /// Holds the control point, takes power-ups on the way, throws at enemies it sees and dodges
    /// their balls; one agent in three runs for the enemy flag and carries it home.
    /// </summary>
    public class SampleAI : BaseAI
    {
        private bool runner;
        private int zoneIndex;

        protected override void ConfigureStats()
        {
            AllocateStat(StatType.Speed, 4);
            AllocateStat(StatType.VisionRange, 5);
            AllocateStat(StatType.ProjectileRange, 5);
            AllocateStat(StatType.ReloadSpeed, 4);
            AllocateStat(StatType.DodgeCooldown, 2);
        }

        protected override void StartAI()
        {
            runner = AgentID % 3 == 0;
            BallDetected += OnBallDetected;
        }

        private void OnBallDetected(Ball ball)
        {
            if (!CanDodge()) return;
            // Step sideways to the ball's path.
            Vector3 toBall = ball.transform.position - transform.position;
            StartDodge(Vector3.Cross(Vector3.up, toBall));
        }

        protected override void ExecuteAI()
        {
            foreach (var powerUp in GetVisiblePowerUpsSnapshot())
            {
                float distance = Vector3.Distance(transform.position, powerUp.Position);
                if (distance < 1f && TryConsumePowerup(powerUp.Id)) break;
                if (distance < 8f && !MyFlagCarrier.HasFlag) { MoveTo(powerUp.Position); return; }
            }

            if (MyFlagCarrier.HasFlag)
            {
                Vector3? home = CaptureTheFlag.Instance.GetOwnFlagPosition(this);
                if (home.HasValue) MoveTo(home.Value);
                return;
            }

            RefreshOrAcquireTarget();
            if (TryGetTarget(out var target) && Vector3.Distance(transform.position, target.Position) <= ProjectileRange)
            {
                if (IsThrowing) return;
                if (ThrowBallAt(target)) { StopMoving(); return; }
            }

            if (runner && RunForFlag()) return;

            Vector3 spot = GameManager.Instance.Objective.transform.position;
            MoveTo(spot + new Vector3((AgentID % 3 - 1) * 1.5f, 0f, (AgentID % 2) * 1.5f));
        }

        // Goes to a seen or discoverable enemy flag, else visits the enemy zones in turn.
        private bool RunForFlag()
        {
            Team enemy = MyDetectable.TeamID == Team.Red ? Team.Blue : Team.Red;
            foreach (var flag in GetVisibleFlagsSnapShot())
                if (flag.Team == enemy) { MoveTo(flag.Position); return true; }

            Vector3? loose = CaptureTheFlag.Instance.GetDiscoverableEnemyFlagPosition(this);
            if (loose.HasValue) { MoveTo(loose.Value); return true; }

            var zones = enemy == Team.Red ? CaptureTheFlag.Instance.RedFlagZones : CaptureTheFlag.Instance.BlueFlagZones;
            if (zones == null || zones.Length == 0) return false;
            Vector3 zone = zones[zoneIndex % zones.Length].transform.position;
            if (Vector3.Distance(transform.position, zone) < 3f) zoneIndex++;
            MoveTo(zone);
            return true;
        }
    }
}
