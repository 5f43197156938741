/*
 * Component recording which teleporter batch a pickup droplet was spawned in.
 */
using UnityEngine;

namespace LootVote
{
    /// <summary>
    /// Marks a pickup droplet with the teleporter batch it belongs to. It goes away with the droplet, so nothing
    /// has to be cleaned up.
    /// </summary>
    internal class TeleporterDropMarker : MonoBehaviour
    {
        public int BatchId;
    }
}
