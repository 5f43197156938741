using UnityEngine;

namespace LootVote
{
	// Put on a pickup's object when it spawns from somewhere that is exempt from
	// votes, so the pickup is free to whoever grabs it.
	internal class ExemptMarker : MonoBehaviour
	{
		/// <summary>
		/// Defaults to None, which IsExemptionEnabled never treats as exempt.
		/// </summary>
		public ExemptReason Reason = ExemptReason.None;
	}
}
