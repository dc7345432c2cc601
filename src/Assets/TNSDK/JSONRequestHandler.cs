/*
 * Wraps an HTTPRequestHandler so callers send a dictionary and get a dictionary back.
 * SendRequestWithFiles serializes the input with MiniJSON into the one form field named at
 * construction, adds any file bytes as further fields, and on completion parses the response text.
 * A body that does not parse to a JSON object turns a success into a failure with an "error"
 * entry. Callbacks fire only from Poll, which forwards to the inner handler, so the owner must
 * poll it each frame.
 */
using System;
using System.Collections.Generic;
using MiniJSON;

namespace Drasania.Net
{
    /// <summary>
    /// Posts a dictionary as JSON in one form field and hands back the JSON response as a dictionary.
    /// </summary>
    public class JSONRequestHandler : Pollable
    {
        public delegate void JSONResponseDelegate(IDictionary<string, object> responseData, bool success);

        private readonly string jsonFieldName;
        private readonly HTTPRequestHandler httpRequestHandler = new HTTPRequestHandler();

        public JSONRequestHandler(string jsonFieldName)
        {
            this.jsonFieldName = jsonFieldName;
        }

        public void SendRequest(HTTPRequestHandler.Method method, string url, IDictionary<string, object> input, JSONResponseDelegate onFinish)
        {
            SendRequestWithFiles(method, url, input, onFinish, null);
        }

        public void SendRequestWithFiles(HTTPRequestHandler.Method method, string url, IDictionary<string, object> input, JSONResponseDelegate onFinish, KeyValuePair<string, byte[]>[] files)
        {
            IDictionary<string, object> fields = new Dictionary<string, object>();
            // The whole input travels as one string value. Files are added after it, so a file
            // whose key equals jsonFieldName would overwrite it.
            fields[jsonFieldName] = Json.Serialize(input);
            if (files != null)
            {
                foreach (KeyValuePair<string, byte[]> file in files)
                {
                    fields[file.Key] = file.Value;
                }
            }

            httpRequestHandler.SendRequest(method, url, fields, (www, success) => {
                IDictionary<string, object> responseData = null;
                string parseError = "not a JSON object";
                try
                {
                    responseData = Json.Deserialize(www.text) as IDictionary<string, object>;
                }
                catch (Exception e)
                {
                    parseError = e.Message;
                }
                // A failed request with no JSON body still gets an empty dictionary, so onFinish
                // never receives null.
                if (responseData == null)
                {
                    responseData = new Dictionary<string, object>();
                    if (success)
                    {
                        success = false;
                        responseData["error"] = "Invalid JSON response (" + parseError + ") from " + url + ": " + www.text;
                    }
                }
                // Every failure ends up with an "error" entry: the WWW error if there is one, else
                // text such as "HTTP status 500".
                if (!success && !responseData.ContainsKey("error"))
                {
                    responseData["error"] = www.error ?? "HTTP status " + HTTPRequestHandler.GetStatusCode(www);
                }
                onFinish(responseData, success);
            });
        }

        public void Poll()
        {
            httpRequestHandler.Poll();
        }
    }
}
