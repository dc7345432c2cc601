using System.Collections.Generic;

namespace Drasania.Net
{
    /// <summary>
    /// An HTTP request in flight, as HTTPRequestHandler sees it: Unity's WWW (RealWWW) or a test's fake (TestingWWW).
    /// </summary>
    public interface IWWW
    {
        string url { get; }
        bool isDone { get; }
        string error { get; }
        string text { get; }
        byte[] bytes { get; }
        Dictionary<string, string> responseHeaders { get; }
    }
}
