namespace Drasania.Net
{
    /// <summary>
    /// How a FileCached stores the server's response in its file.
    /// </summary>
    public enum FileCacheType
    {
        JSON
    }
}
