namespace Drasania.Net
{
    /// <summary>
    /// Whether a FileCached refresh changed the cached item.
    /// </summary>
    public enum FileCacheFileStatus
    {
        Unchanged,
        Updated
    }
}
