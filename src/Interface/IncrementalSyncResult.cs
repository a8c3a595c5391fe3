namespace ObriZa.Interface
{
    /// <summary>
    /// The result of IncrementalSync.RunAsync. It decides whether SyncManager saves the cursor,
    /// clears it, or leaves it as it is.
    /// </summary>
    internal enum IncrementalSyncResult
    {
        /// <summary>changes applied; the caller saves the new cursor</summary>
        Applied,

        /// <summary>
        /// the server rejected the cursor: the caller resets it and falls back to the full refresh
        /// </summary>
        CursorRejected,

        /// <summary>any other failure: the caller keeps its cursor</summary>
        Failed
    }
}
