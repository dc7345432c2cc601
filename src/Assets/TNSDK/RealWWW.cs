using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Drasania.Net
{
    /// <summary>
    /// IWWW over Unity's WWW. String fields are sent url-encoded; byte[] fields make it a multipart form.
    /// </summary>
    public class RealWWW : IWWW
    {
        private readonly WWW www;

        public RealWWW(HTTPRequestHandler.Method method, string url, IDictionary<string, object> fields)
        {
            // A POST with null fields also lands here and is sent as WWW(url), which Unity issues
            // as a GET.
            if (method == HTTPRequestHandler.Method.GET || fields == null)
            {
                if (fields != null && fields.Count > 0)
                {
                    // Uses "&" if the URL already has a query, e.g. "a?x=1" plus {y:2} gives
                    // "a?x=1&y=2".
                    url += (url.Contains("?") ? "&" : "?") + UrlEncode(fields);
                }
                www = new WWW(url);
                return;
            }

            var headers = new Dictionary<string, string>();
            byte[] body;
            bool hasFiles = false;
            foreach (var field in fields)
            {
                // A single byte[] value anywhere switches the whole body to multipart.
                hasFiles |= field.Value is byte[];
            }
            if (!hasFiles)
            {
                headers["Content-Type"] = "application/x-www-form-urlencoded";
                body = Encoding.UTF8.GetBytes(UrlEncode(fields));
            }
            else
            {
                // The GUID in "N" form (32 hex digits) gives each request its own boundary.
                string boundary = "----TurboNet" + Guid.NewGuid().ToString("N");
                headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;
                body = Multipart(fields, boundary);
            }
            www = new WWW(url, body, headers);
        }

        private static string UrlEncode(IDictionary<string, object> fields)
        {
            var sb = new StringBuilder();
            foreach (var field in fields)
            {
                if (sb.Length > 0) sb.Append('&');
                // Keys and values are percent-escaped; values go through Convert.ToString, and a
                // null value is sent as an empty string.
                sb.Append(Uri.EscapeDataString(field.Key)).Append('=').Append(Uri.EscapeDataString(Convert.ToString(field.Value) ?? string.Empty));
            }
            return sb.ToString();
        }

        private static byte[] Multipart(IDictionary<string, object> fields, string boundary)
        {
            using (var stream = new MemoryStream())
            {
                foreach (var field in fields)
                {
                    byte[] data = field.Value as byte[];
                    // Byte fields get a filename equal to their key and an octet-stream type; all
                    // other fields become UTF-8 text parts.
                    string head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Key + "\"" +
                        (data != null ? "; filename=\"" + field.Key + "\"\r\nContent-Type: application/octet-stream" : "\r\nContent-Type: text/plain; charset=utf-8") + "\r\n\r\n";
                    data = data ?? Encoding.UTF8.GetBytes(Convert.ToString(field.Value) ?? string.Empty);
                    Write(stream, Encoding.UTF8.GetBytes(head));
                    Write(stream, data);
                    Write(stream, Encoding.UTF8.GetBytes("\r\n"));
                }
                // The boundary followed by "--" closes the body.
                Write(stream, Encoding.UTF8.GetBytes("--" + boundary + "--\r\n"));
                return stream.ToArray();
            }
        }

        private static void Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        public string url { get { return www.url; } }
        public bool isDone { get { return www.isDone; } }
        public string error { get { return www.error; } }
        public string text { get { return www.text; } }
        public byte[] bytes { get { return www.bytes; } }
        public Dictionary<string, string> responseHeaders { get { return www.responseHeaders; } }
    }
}
