namespace Drasania.Net
{
    /// <summary>
    /// Anything that does its work when polled, once a frame.
    /// </summary>
    public interface Pollable
    {
        void Poll();
    }
}
