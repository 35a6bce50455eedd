namespace Hi.Cbtr
{
    /// <summary>Counts of a rebinding of stored node attachments onto a loaded cube tree.</summary>
    public struct CubeTreeRebindStats
    {
        public long Nodes;
        public long Rebound;
        public long Unknown;
        public long Nulls;
    }
}
