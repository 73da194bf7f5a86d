namespace HamsterSyncDll
{
    /// <summary>
    /// The direction of a sync between a local contact source and Google.
    /// </summary>
    public enum SyncMode
    {
        Sync2Way,
        LocalToGoogle,
        GoogleToLocal
    }
}
