/*
 * Sends POST requests to the game server, wrapping the caller's parameters in one shared envelope
 * that also holds protocol version, game, game version, platform and optional credentials.
 * SendRequest goes through the JSON handler and routes the parsed reply through
 * JSONResponseHandler, which syncs server time, derives a ResponseStatus and then invokes the
 * caller's delegate. SendJSONWWWRequest serializes the envelope itself into a "json" form field
 * and hands back the raw IWWW. Poll forwards to both handlers and must keep being called for
 * requests to complete.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MiniJSON;

namespace Drasania.Net
{
    public class TNRequestHandler : Pollable
    {
        public delegate void TNResponseDelegate(IDictionary<string, object> responseData, bool success, ResponseStatus status);
		public delegate void TNResponseHTTPDelegate(IWWW www, bool success);

        public static string turbonetUrl = Environment.GetEnvironmentVariable("GAME_SERVER_URL") ?? "http://127.0.0.1:1/"; // the game server stand-in (stubs/Server); unset: a closed local port
        private readonly JSONRequestHandler jsonRequestHandler;
        private readonly HTTPRequestHandler httpRequestHandler;
		// Turbonet request container
		private readonly IDictionary<string, object> turbonetInput;

        /// <summary>
        /// Field name passed to JSONRequestHandler for the envelope; SendJSONWWWRequest writes the
        /// same name as a literal.
        /// </summary>
        private static readonly string jsonFieldName = "json";

        public TNRequestHandler(string game, string gameVersion, string platform, string protocolVersion, string userId = null, string password = null)
        {
            this.jsonRequestHandler = new JSONRequestHandler(jsonFieldName);
            this.httpRequestHandler = new HTTPRequestHandler();

			turbonetInput = new Dictionary<string, object>();

			turbonetInput["version"] = protocolVersion;
            turbonetInput["game"] = game;
            turbonetInput["gameVersion"] = gameVersion;
			turbonetInput["platform"] = platform;
			if(userId != null)
			{
				turbonetInput["userId"] = userId;
			}
			if(password != null)
			{
				turbonetInput["password"] = password;
			}
			// The envelope is a single instance, so each send overwrites data with its own
			// parameters and reuses every other entry.
			turbonetInput["data"] = string.Empty;
        }

        public void SendRequest(string servletPath, IDictionary<string, object> parameters, TNResponseDelegate onFinish, string blobName = null, byte[] blobData = null)
        {
			string url;
			
			// Check if the server path already contains the full URL
			if(servletPath.Contains("http://") || servletPath.Contains("https://"))
			{
				url = servletPath;
			}
			else
			{
				if(!servletPath.StartsWith("/"))
				{
					servletPath = "/" + servletPath;
				}
				
	            url = turbonetUrl + servletPath;
			}

			// Check if we have blob data to upload, in that case send it in the request container
			if(blobName != null && blobData != null)
			{
	            // The blob goes as a file part next to the envelope, while the parameters still
	            // travel in data.
	            KeyValuePair<string, byte[]> blob = new KeyValuePair<string, byte[]>(blobName, blobData);

				turbonetInput["data"] = parameters;
				this.jsonRequestHandler.SendRequestWithFiles(HTTPRequestHandler.Method.POST, url, turbonetInput, 
				(responseData, success) => {
					JSONResponseHandler(onFinish, responseData, success, url);
				}, new KeyValuePair<string, byte[]>[]{ 
					blob
				});

			}
			else
			{
				turbonetInput["data"] = parameters;
				this.jsonRequestHandler.SendRequest(HTTPRequestHandler.Method.POST, url, turbonetInput, 
				(responseData, success) => {
					JSONResponseHandler(onFinish, responseData, success, url);
				});
			}
		}
        
        public void SendJSONWWWRequest(string servletPath, IDictionary<string, object> parameters, TNResponseHTTPDelegate onFinish)
		{
			string url;
			
			// Check if the server path already contains the full URL
			if(servletPath.Contains("http://") || servletPath.Contains("https://"))
			{
				url = servletPath;
			}
			else
			{
				if(!servletPath.StartsWith("/"))
				{
					servletPath = "/" + servletPath;
				}
				
	            url = turbonetUrl + servletPath;
			}

			turbonetInput["data"] = parameters;

			IDictionary<string, object> fields = new Dictionary<string, object>();
			// Here the envelope is serialized directly and the reply is passed back unparsed, so
			// no server time sync or status mapping happens.
			fields["json"] = Json.Serialize(turbonetInput);

			httpRequestHandler.SendRequest(HTTPRequestHandler.Method.POST, url, fields, 
				(www, success) => {
					onFinish.Invoke(www, success);
				}
			, false);
		}

        public void Poll()
        {
            this.httpRequestHandler.Poll();
            this.jsonRequestHandler.Poll();
        }

        private static void JSONResponseHandler(TNResponseDelegate turbonetHandler, IDictionary<string, object> responseData, bool success, string url)
        {
            // A serverTime that is present but null or not a boxed long throws
            // BadResponseException before the caller's delegate runs.
            if(responseData.ContainsKey("serverTime"))
			{
                TimeUtil.SyncServerTime(responseData.GetRequiredValue<long>("serverTime"));
            }
			
			ResponseStatus status;
			if(success == false)
			{
				status = ResponseStatus.WWW_ERROR;
				// Transport failures get errorMessage copied from error, or a placeholder, so
				// callers can always read that key.
				responseData["errorMessage"] = responseData.GetValue<string>("error", "MISSING ERROR MESSAGE!");
			}
			else
			{
				try
				{
					// Parsing ignores case, so "success" maps to ResponseStatus.SUCCESS.
					status = (ResponseStatus) Enum.Parse(typeof(ResponseStatus), responseData["result"] as string, true);
				}
				catch(Exception)
				{
					// A missing result key throws on the indexer and becomes INVALID_RESPONSE; a
					// present but null or unknown value becomes FAILED.
					if(responseData.ContainsKey("result") == false)
					{
						Debug.LogError("Missing TurboNet response status");
						status = ResponseStatus.INVALID_RESPONSE;
					}
					else
					{
						Debug.LogWarning("Unkown TurboNet status received: " + responseData["result"]);
						status = ResponseStatus.FAILED;
					}
				}
			}
			
			// WWW_ERROR is left out of this warning; only server-reported failures are logged
			// here.
			if(status != ResponseStatus.SUCCESS && status != ResponseStatus.WWW_ERROR)
			{
				Debug.LogWarning(url + ": " + status + "\nError message: " + responseData.GetValue<string>("errorMessage", 
					responseData.GetValue<string>("error", "MISSING ERROR MESSAGE!")) + 
					"\nResponse Data: " + Json.Serialize(responseData));
			}
			
			// The caller sees success only when the transport succeeded and the server reported
			// SUCCESS, while the exact status is passed along separately.
			turbonetHandler.Invoke(responseData, (success == true) && (status == ResponseStatus.SUCCESS), status);
        }
    }
}
