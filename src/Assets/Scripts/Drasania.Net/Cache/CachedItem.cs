using System;

namespace Drasania.Net
{
    /// <summary>
    /// Data held by a FileCached; Equals tells whether a refresh brought anything new.
    /// </summary>
    public abstract class CachedItem<T> : IEquatable<T> where T : CachedItem<T>
    {
        public abstract bool Equals(T other);
    }
}
