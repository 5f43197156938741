namespace LootVote
{
	// Why a pickup is free to whoever grabs it. Each reason but None and
	// AlreadyVoted has its own switch in the Exemptions section of the config.
	internal enum ExemptReason
	{
		None,
		PrinterOrCauldron,
		Scrapper,
		LunarPurchase,
		PickerDrop,
		WanderingChef,
		AlreadyVoted
	}
}
