using System.Collections.Generic;
using System.Linq;

namespace LootVote
{
	// Turns the names of the players who voted a way into one comma-separated
	// list.
	internal static class ItemSummary
	{
		/// <summary>
		/// For example, ["P1", "P2", "P1"] gives "P1 (2), P2". An empty list gives an empty string.
		/// </summary>
		public static string Join(IReadOnlyList<string> names)
		{
			// Combine repeated names into one entry with a count, e.g.
			// "Name (2)". Order is kept by first mention.
			var order = new List<string>();
			var counts = new Dictionary<string, int>();

			foreach (var name in names)
			{
				if (counts.TryGetValue(name, out var count))
				{
					counts[name] = count + 1;
				}
				else
				{
					counts[name] = 1;
					order.Add(name);
				}
			}

			var grouped = new List<string>(order.Count);

			foreach (var name in order)
			{
				grouped.Add(counts[name] > 1 ? $"{name} ({counts[name]})" : name);
			}
			return string.Join(", ", grouped);
		}
	}
}
