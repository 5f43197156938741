namespace LootVote.SoftReserve
{
    // What a /sr request asks the host to do; sent as a byte.
    internal enum SoftReserveAction : byte
    {
        Add,
        Remove,
        Clear
    }
}
