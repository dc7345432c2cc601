// Stand-in for UnityEngine.WWW (Unity engine, not available here): real HTTP(S) through HttpClient (POST when a
// body is given) and file:// reads, run in the background; isDone flips when the answer is in and a coroutine
// yielding the WWW waits for it. Header names are upper-cased and STATUS holds the status line, as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : YieldInstruction, IDisposable
    {
        static readonly HttpClient client = new HttpClient();

        readonly Task task;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        byte[] m_bytes = new byte[0];
        string m_error;
        Dictionary<string, string> m_headers = new Dictionary<string, string>();
        long received, expected = -1;
        Texture2D m_texture;

        public string url { get; private set; }

        public WWW(string url) : this(url, null, null) { }

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            task = Task.Run(() => Fetch(postData, headers));
        }

        async Task Fetch(byte[] postData, Dictionary<string, string> headers)
        {
            try
            {
                Uri uri = new Uri(url);
                if (uri.IsFile)
                {
                    m_bytes = await File.ReadAllBytesAsync(uri.LocalPath, cancel.Token);
                    return;
                }
                if (uri.Scheme != "http" && uri.Scheme != "https") throw new NotSupportedException("unsupported URL");
                HttpRequestMessage request = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, uri);
                if (postData != null) request.Content = new ByteArrayContent(postData);
                if (headers != null)
                    foreach (KeyValuePair<string, string> h in headers)
                        if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
                            request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    Dictionary<string, string> found = new Dictionary<string, string>();
                    found["STATUS"] = "HTTP/" + response.Version.ToString(2) + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    foreach (var h in response.Headers) found[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
                    foreach (var h in response.Content.Headers) found[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
                    expected = response.Content.Headers.ContentLength ?? -1;
                    MemoryStream body = new MemoryStream();
                    using (Stream s = await response.Content.ReadAsStreamAsync(cancel.Token))
                    {
                        byte[] buffer = new byte[16384];
                        for (int n; (n = await s.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0;)
                        {
                            body.Write(buffer, 0, n);
                            received += n;
                        }
                    }
                    m_headers = found;
                    m_bytes = body.ToArray();
                    if (!response.IsSuccessStatusCode) m_error = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                m_error = e is HttpRequestException && e.InnerException != null ? e.InnerException.Message : e.Message;
            }
        }

        public bool isDone { get { return task.IsCompleted; } }

        public float progress
        {
            get
            {
                if (isDone) return 1f;
                return expected > 0 ? Mathf.Clamp01((float)received / expected) : 0f;
            }
        }

        public string error { get { return isDone ? m_error : null; } }
        public byte[] bytes { get { return isDone ? m_bytes : new byte[0]; } }
        public string text { get { return Encoding.UTF8.GetString(bytes); } }
        public Dictionary<string, string> responseHeaders { get { return isDone ? m_headers : new Dictionary<string, string>(); } }

        // The answer as an image; when it is not one, Unity's 8x8 stand-in image.
        public Texture2D texture
        {
            get
            {
                if (m_texture == null && isDone)
                {
                    m_texture = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    if (!m_texture.LoadImage(m_bytes)) m_texture = new Texture2D(8, 8, TextureFormat.ARGB32, false);
                }
                return m_texture;
            }
        }

        /// <summary>
        /// threeD is ignored here and the bytes are always read as WAV, named after the URL's file
        /// name; Unity's WWW uses threeD for the clip and works out the audio type, such as Ogg
        /// Vorbis, from the URL.
        /// </summary>
        public AudioClip GetAudioClip(bool threeD)
        {
            return AudioClip.FromWav(System.IO.Path.GetFileNameWithoutExtension(new Uri(url).LocalPath), bytes);
        }

        // Stops the request; what it had not fetched yet is not fetched.
        public void Dispose() { cancel.Cancel(); }

        public static string EscapeURL(string s) { return WebUtility.UrlEncode(s); }

        internal override bool KeepWaiting { get { return !isDone; } }
    }
}
