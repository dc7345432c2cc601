namespace Drasania.Net
{
    /// <summary>
    /// How a FileCached refresh ended: Retrying means it failed but the cache still has its earlier item
    /// to show and will try again; ConnectionFailed is told even then.
    /// </summary>
    public enum FileCacheStatus
    {
        Success,
        Retrying,
        ConnectionFailed,
        Failed
    }
}
