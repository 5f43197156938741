namespace LootVote
{
	// How a tied vote is decided. Soft reservers win ties either way.
	internal enum TieBreaker
	{
		Random,
		Picker
	}
}
