namespace Drasania.Net
{
    /// <summary>
    /// Hears how the refreshes of a FileCached end; polling it drives the refresh it waits for.
    /// </summary>
    public class FileCacheListener : Pollable
    {
        public delegate void FileCacheDelegate(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage);

        private readonly FileCacheDelegate onFinished;

        internal Pollable cache;

        public FileCacheListener(FileCacheDelegate onFinished)
        {
            this.onFinished = onFinished;
        }

        internal void Notify(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
        {
            onFinished(fileStatus, status, errorMessage);
        }

        public void Poll()
        {
            if (cache != null)
            {
                cache.Poll();
            }
        }
    }
}
