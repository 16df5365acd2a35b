/*
 * A team's home zone that scores flags. A carrier of the zone's team who enters holding a flag
 * captures it, but only while the zone's own flag is present. Carriers still inside score when
 * PlaceFlag brings the home flag back.
 */
using AIGame.Core;
using System.Collections.Generic;
using UnityEngine;

namespace AIGame.Core
{
    public class FlagZone : MonoBehaviour
    {
        [SerializeField] private Team teamID;
        private readonly HashSet<FlagCarrier> carriersInside = new HashSet<FlagCarrier>();
        /// <summary>
        /// Capturing is blocked while this is false. TakeFlag clears it and PlaceFlag sets it
        /// again.
        /// </summary>
        private bool hasFlag = true; // need to know if is our flag for capturing

        internal void PlaceFlag(Flag flag)
        {
            hasFlag = true;
            flag.PlaceInZone(transform.position);
            // Only the first matching carrier scores, because the loop stops after one capture.
            foreach (var carrier in carriersInside)
            {
                if (carrier.HasFlag && carrier.MyDetectable.TeamID == teamID)
                {
                    carrier.FlagCaptured();
                    break;
                }

            }
        }

        internal void TakeFlag()
        {
            hasFlag = false;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.TryGetComponent<FlagCarrier>(out var carrier))
            {
                carriersInside.Add(carrier);
            }
            // Runs for every entering collider; TryCapture filters carriers itself.
            TryCapture(other);
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.TryGetComponent<FlagCarrier>(out var carrier))
                carriersInside.Remove(carrier);
        }

        private void TryCapture(Collider other)
        {
            if (!hasFlag)
            {
                return;
            }

            if (other.TryGetComponent<FlagCarrier>(out var carrier) && carrier.HasFlag && carrier.MyDetectable.TeamID == teamID)
            {
                carrier.FlagCaptured();
            }
        }
    }
}
