/*
 * Holds a Facebook access token and, once fetched, the user's id and name, and sends the two Graph
 * lookups the login flow needs through a handler the caller supplies. Each fetch writes the token
 * into that handler, sends its request and reports through its callback once the caller has polled
 * the handler far enough for the reply to arrive.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Drasania.Net;

namespace Drasania.Net {
    public class FacebookCredentials : Credentials {
        public delegate void FetchFacebookIdFinished(bool success, FacebookCredentials credentials, string errorMessage, bool validAccessToken);
        public delegate void FetchFacebookAppIdFinished(bool success, string facebookAppId, string errorMessage, bool validAccessToken);

        public string globalFacebookId { get; private set; }
        public string appFacebookId { get; private set; }
        public string accessToken { get; set; }
        public string name { get; private set; }

        public FacebookCredentials(string accessToken) {
            this.accessToken = accessToken;
        }

        public FacebookCredentials(string globalFacebookId, string appFacebookId, string accessToken, string name) {
            this.globalFacebookId = globalFacebookId;
            this.appFacebookId = appFacebookId;
            this.accessToken = accessToken;
            this.name = name;
        }

        /// <summary>
        /// Prefers the app-scoped id and falls back to the global id only when no app id is set;
        /// credentials filled by FetchFacebookId carry the app id.
        /// </summary>
        public string facebookId {
            get {
                return appFacebookId != null ? appFacebookId : globalFacebookId;
            }
        }

        public void FetchFacebookId(FBGraphRequestHandler fbRequestHandler, FetchFacebookIdFinished onFinish) {
            // The handler may be shared between fetches, so the token is written again on every
            // fetch.
            fbRequestHandler.accessToken = this.accessToken;

            FBGraphRequestHandler.FBResponseDelegate fbDelegate = delegate(IDictionary<string, object> responseData, bool success, bool validAccessToken) {
                string errorMessage = null;
                if (success) {
                    try {
                        // The id from the me request is stored as the app-scoped id, not the
                        // global one.
                        appFacebookId = responseData.GetRequiredValue<string>("id");
                        name = responseData.GetRequiredValue<string>("name");
                    } catch (Exception e) {
                        // A missing or mistyped field turns the result into a failure whose
                        // errorMessage stays null, since errorMessage is filled only for request
                        // failures.
                        success = false;
                        UnityEngine.Debug.LogException(e);
                    }
                } else {
                    errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
                }

                // Passes this instance back, holding id and name when the fetch succeeded.
                onFinish(success, this, errorMessage, validAccessToken);
            };
            fbRequestHandler.SendRequest("me?fields=id,name", fbDelegate);
        }

        public void FetchFacebookAppId(FBGraphRequestHandler fbRequestHandler, FetchFacebookAppIdFinished onFinish) {
            fbRequestHandler.accessToken = this.accessToken;

            FBGraphRequestHandler.FBResponseDelegate fbDelegate = delegate(IDictionary<string, object> responseData, bool success, bool validAccessToken) {
                string errorMessage = null;
                string facebookAppId = null;
                if (success) {
                    try {
                        // Only the id is read; the login flow compares it with its configured app
                        // id.
                        facebookAppId = responseData.GetRequiredValue<string>("id");
                    } catch (Exception e) {
                        success = false;
                        UnityEngine.Debug.LogException(e);
                    }
                } else {
                    errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
                }

                onFinish(success, facebookAppId, errorMessage, validAccessToken);
            };
            fbRequestHandler.SendRequest("app?fields=id", fbDelegate);
        }
    }
}
