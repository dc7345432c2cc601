// Stand-in for Android.DisposePool (the Android Java bindings, not available here): a scope that frees the Java
// objects made inside it. No Java objects are made here, so a pool holds nothing.
using System;

namespace Android
{
    public sealed class DisposePool : IDisposable
    {
        public static DisposePool NewPool()
        {
            return new DisposePool();
        }

        public void Dispose()
        {
        }
    }
}
