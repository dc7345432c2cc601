/*
 * Queues Twitter API calls and resolves them strictly in order. SendRequest prefixes the path with
 * the API version, gets a TwitterSDKRequest from TwitterSDK.PerformRequest and wraps it with the
 * caller's delegate. Poll, called repeatedly by its owner, advances only the head request and
 * dequeues it once it is no longer in progress. A finished call reports either the parsed
 * dictionary or list, or an error message with an optional Twitter error code.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Drasania.Net;

namespace Drasania.Net
{
    public class TwitterRequestHandler : Pollable
    {
        public enum ErrorCode {
            /// <summary>
            /// Twitter's numeric code for a rate-limit error; compare it with the errorCode passed
            /// to the response delegate.
            /// </summary>
            RateLimitExceeded = 88
        };

        private Queue<TwitterRequest> requestQueue = new Queue<TwitterRequest>();

        private static readonly string twitterApiVersion = "1.1";

        
        public TwitterRequestHandler()
        {
        }

        public void SendRequest(
            HTTPRequestHandler.Method method, 
            string path, 
            Dictionary<string, string> parameters, 
            TwitterResponseDelegate onFinish)
        {
            // Both "a/b.json" and "/a/b.json" become "/1.1/a/b.json", so callers may pass the path
            // with or without a leading slash.
            if (path.StartsWith("/")) {
                path = "/" + twitterApiVersion + path;
            }
            else {
                path = "/" + twitterApiVersion + "/" + path;
            }

            // Any method other than POST is sent as "get".
            var methodStr = method == HTTPRequestHandler.Method.POST ? "post" : "get";
            var request = TwitterSDK.PerformRequest(methodStr, path, parameters);
            var wrapper = new TwitterRequest(request, onFinish);
            this.requestQueue.Enqueue(wrapper);
        }

        /// <summary>
        /// Only the head is polled, so later requests wait even if they have already finished, and
        /// a head that stays in progress holds up the rest. Each request's callback fires once, on
        /// the poll that first sees it finished, and it is dequeued in that same call.
        /// </summary>
        public void Poll()
        {
            if (this.requestQueue.Count == 0)
            {
                return;
            }

            var request = this.requestQueue.Peek();
            request.Poll();
            if (request.IsDone())
                this.requestQueue.Dequeue();
        }

        /// <summary>
        /// On success exactly one of dictionary and list is non-null, matching the response shape,
        /// and error and errorCode are null. On failure both collections are null.
        /// </summary>
        public delegate void TwitterResponseDelegate(
            bool success, 
            IDictionary<string, object> dictionary,
            IList<object> list,
            string error,
            int? errorCode);

        private class TwitterRequest
        {
            private readonly TwitterSDKRequest request;
            private readonly TwitterRequestHandler.TwitterResponseDelegate responseDelegate;

            public TwitterRequest(
                TwitterSDKRequest request, 
                TwitterRequestHandler.TwitterResponseDelegate responseDelegate)
            {
                this.request = request;
                this.responseDelegate = responseDelegate;
            }
            
            public bool IsDone()
            {
                // A missing request counts as done, so it is dequeued without a callback.
                return this.request == null || this.request.status != TwitterSDKRequest.Status.InProgress;
            }

            /// <summary>
            /// An InProgress status does nothing, leaving the request to be polled again.
            /// </summary>
            public void Poll()
            {
                switch (this.request.status) 
                {
                    case TwitterSDKRequest.Status.Successful:
                        OnSuccess();
                        break;

                    case TwitterSDKRequest.Status.Failed:
                        OnFailure();
                        break;
                }
            }

            void OnSuccess()
            {
                var response = this.request.response;
                string errorMessage = null;
                int? errorCode = null;
                if (ValidateTwitterResponse(response, out errorMessage, out errorCode))
                {
                    if (responseDelegate != null)
                        responseDelegate(true, response as IDictionary<string, object>, response as IList<object>, null, null);
                }
                else
                {
                    Debug.LogWarning("Error in Twitter response path=" + request.path + " error=" + errorMessage);
                    if (responseDelegate != null)
                        responseDelegate(false, null, null, errorMessage, errorCode);
                }
            }

            void OnFailure()
            {
                var error = this.request.error;
                if (responseDelegate != null)
                    responseDelegate(false, null, null, error, null);
            }

            /// <summary>
            /// A dictionary without an "errors" key, or any list, is valid. With "errors", each
            /// element overwrites code and message, so the last one wins: [{code:88, message:"Rate
            /// limit exceeded"}] gives errorCode 88 and "Twitter error 88: Rate limit exceeded".
            /// The code must be a boxed long; any other shape throws, is caught, and replaces the
            /// message with a JSON dump.
            /// </summary>
            bool ValidateTwitterResponse(object response, out string errorMessage, out int? errorCode)
            {
                errorMessage = null;
                errorCode = null;
                if (response is IDictionary<string, object>)
                {
                    var r = response as IDictionary<string, object>;
                    if (r.ContainsKey("errors"))
                    {
                        try {
                            var errors = (IList<object>)r["errors"];
                            for (var i = 0; i < errors.Count; i++)
                            {
                                var error = (IDictionary<string, object>)errors[i];
                                errorCode = (int)(long)error["code"];
                                errorMessage = "Twitter error " + errorCode + ": " + error["message"];
                            }
                        }
                        catch (Exception e)
                        {
                            errorMessage = "Invalid Twitter error format: " + e.ToString() + " json=" + JSON.Serialize(r);
                        }
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else if (response is IList<object>)
                {
                    return true;
                }
                else
                {
                    // Covers anything else, including a null response.
                    errorMessage = "Twitter response is not a dictionary or list. Response=" + response + ".";
                    return false;
                }
            }
        }
    }
}
