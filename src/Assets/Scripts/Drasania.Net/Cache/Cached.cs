namespace Drasania.Net
{
    /// <summary>
    /// An item kept in memory and updated from the server by a request that the subclass starts;
    /// Poll drives the request, onUpdate and onFail report its end.
    /// </summary>
    public abstract class Cached<T> : Pollable where T : class
    {
        public delegate void CachedItemUpdatedDelegate(T item);
        public delegate void UpdateFailedDelegate(ResponseStatus status);

        public CachedItemUpdatedDelegate onUpdate;
        public UpdateFailedDelegate onFail;

        private T item;

        /// <summary>The request in progress, if any.</summary>
        protected Pollable request;

        protected Cached(T item)
        {
            this.item = item;
        }

        public T Get()
        {
            return item;
        }

        protected void Updated(T newItem)
        {
            request = null;
            item = newItem;
            if (onUpdate != null)
            {
                onUpdate(newItem);
            }
        }

        protected void Failed(ResponseStatus status)
        {
            request = null;
            if (onFail != null)
            {
                onFail(status);
            }
        }

        public virtual void Poll()
        {
            if (request != null)
            {
                request.Poll();
            }
        }
    }
}
