using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
    /// <summary>
    /// Sends HTTP requests through an IWWW and calls back, on Poll, the ones that are done.
    /// </summary>
    public class HTTPRequestHandler : Pollable
    {
        public enum Method
        {
            GET,
            POST
        }

        public delegate void HTTPResponseDelegate(IWWW www, bool success);

        private class Request
        {
            public IWWW www;
            public HTTPResponseDelegate onFinish;
            public bool logErrors;
        }

        private static Type wwwType = typeof(RealWWW);

        /// <summary>
        /// The WWW of the latest request sent by any handler (tests complete it by hand).
        /// </summary>
        public static IWWW latestWww { get; private set; }

        /// <summary>
        /// Chooses the IWWW implementation the handlers create, e.g. typeof(TestingWWW) in tests.
        /// </summary>
        public static void SetWWWType(Type type)
        {
            if (!typeof(IWWW).IsAssignableFrom(type))
            {
                throw new ArgumentException(type + " is not an IWWW");
            }
            wwwType = type;
        }

        private readonly List<Request> requests = new List<Request>();

        public void SendRequest(Method method, string url, IDictionary<string, object> parameters, HTTPResponseDelegate onFinish, bool logErrors = true)
        {
            IWWW www = (IWWW)Activator.CreateInstance(wwwType, method, url, parameters);
            latestWww = www;
            requests.Add(new Request { www = www, onFinish = onFinish, logErrors = logErrors });
        }

        public void Poll()
        {
            List<Request> done = requests.FindAll(r => r.www.isDone);
            foreach (Request request in done)
            {
                requests.Remove(request);
                bool success = IsSuccess(request.www);
                if (!success && request.logErrors)
                {
                    Debug.LogWarning("HTTP request failed: " + request.www.url + "\n" + (request.www.error ?? "status " + GetStatusCode(request.www)));
                }
                if (request.onFinish != null)
                {
                    request.onFinish(request.www, success);
                }
            }
        }

        public static bool IsSuccess(IWWW www)
        {
            int status = GetStatusCode(www);
            return string.IsNullOrEmpty(www.error) && (status == 0 || status < 400);
        }

        /// <summary>
        /// The HTTP status code in the "STATUS" response header ("HTTP/1.1 400 Bad Request" or "400 Bad request"), 0 if none.
        /// </summary>
        public static int GetStatusCode(IWWW www)
        {
            string statusLine;
            if (www.responseHeaders == null || !www.responseHeaders.TryGetValue("STATUS", out statusLine) || statusLine == null)
            {
                return 0;
            }
            foreach (string part in statusLine.Split(' '))
            {
                int code;
                if (part.Length == 3 && int.TryParse(part, out code))
                {
                    return code;
                }
            }
            return 0;
        }

        public static string FixDevServerURL(string url)
        {
            return AuthenticatedClient.FixDevServerURL(url);
        }
    }
}
