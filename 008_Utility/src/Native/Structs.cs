namespace Utility.Native.Structs
{
    /// <summary>
    /// The state of a volume's change journal, laid out as Windows returns it.
    /// </summary>
    public struct USN_JOURNAL_DATA
    {
        public ulong UsnJournalID;
        public long FirstUsn;
        public long NextUsn;
        public long LowestValidUsn;
        public long MaxUsn;
        public ulong MaximumSize;
        public ulong AllocationDelta;
    }
}
