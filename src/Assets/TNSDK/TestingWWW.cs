/*
 * Fake IWWW that records the method, URL and fields it was created with, so a test can check what
 * was sent. The test sets the response properties itself, and HTTPRequestHandler treats the
 * request as finished once isDone is set.
 */
using System.Collections.Generic;

namespace Drasania.Net
{
    /// <summary>
    /// A WWW that never goes on the network: the test fills in the response and sets isDone.
    /// </summary>
    public class TestingWWW : IWWW
    {
        public TestingWWW(HTTPRequestHandler.Method method, string url, IDictionary<string, object> fields)
        {
            this.method = method;
            this.url = url;
            this.fields = fields;
            this.responseHeaders = new Dictionary<string, string>();
        }

        public HTTPRequestHandler.Method method { get; private set; }
        public IDictionary<string, object> fields { get; private set; }
        public string url { get; set; }
        public bool isDone { get; set; }
        public string error { get; set; }
        public string text { get; set; }
        public Dictionary<string, string> responseHeaders { get; set; }

        private byte[] m_bytes;
        public byte[] bytes
        {
            // Unless bytes were set explicitly, each read derives them from text as UTF-8; the
            // result is null while text is null.
            get { return m_bytes ?? (text == null ? null : System.Text.Encoding.UTF8.GetBytes(text)); }
            set { m_bytes = value; }
        }
    }
}
