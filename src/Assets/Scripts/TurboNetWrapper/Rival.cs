/*
 * Fetches the player's rivals with a "getrivals" request and turns each returned entry into a
 * Rival. The overloads fill in defaults: no board id, a limit of 5 and no failure callback.
 * Results arrive through the callbacks and are also kept in a static list that every call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using ModestTree;
using Drasania.Net;
using UnityEngine;

namespace Drasania.Net {
public class Rival {
	private static List<Rival> cachedRivals = new List<Rival>();
	public string userId { get; private set; }
	public long rivalryPoints { get; private set; }
	public string firstName { get; private set; }
	public string lastName { get; private set; }
	public string name { get; private set; }
	public string facebookId { get; private set; }
	public string twitterId { get; private set; }
	public string twitterHandle { get; private set; }
	
	public static IList<Rival> GetRivals(AuthenticatedClient client, Action<IList<Rival>> onSuccess) {
		return GetRivals(client, onSuccess, null);
	}

	public static IList<Rival> GetRivals(AuthenticatedClient client, Action<IList<Rival>> onSuccess, Action<ResponseStatus, string> onFailed) {
		return GetRivals(client, null, onSuccess, onFailed);
	}

	public static IList<Rival> GetRivals(AuthenticatedClient client, string boardId, Action<IList<Rival>> onSuccess, Action<ResponseStatus, string> onFailed) {
		return GetRivals(client, boardId, 5, onSuccess, onFailed);
	}

	public static IList<Rival> GetRivals(AuthenticatedClient client, string boardId, int limit, Action<IList<Rival>> onSuccess, Action<ResponseStatus, string> onFailed) {
		IDictionary<string, object> requestParams = new Dictionary<string, object>();
		requestParams["boardId"] = boardId;
		requestParams["limit"] = limit;
		client.SendRequest("getrivals", requestParams, (responseData, success, status) => {
			if (success) {
				// A missing "rivals" entry gives an empty list, so onSuccess still runs, with no
				// rivals.
				var rivalList = responseData.GetValue<IList<object>>("rivals", /*default*/new List<object>());
				var rivals = new List<Rival>(rivalList.Count);
				foreach (IDictionary<string, object> value in rivalList) {
					// Any field absent from an entry stays null, or 0 for rivalryPoints.
					var rival = new Rival {
						userId = value.GetValue<string>("userId", null),
						rivalryPoints = value.GetValue<long>("rivalryPoints", 0),
						firstName = value.GetValue<string>("firstName", null),
						lastName = value.GetValue<string>("lastName", null),
						name = value.GetValue<string>("name", null),
						facebookId = value.GetValue<string>("facebookId", null),
						twitterId = value.GetValue<string>("twitterId", null),
						twitterHandle = value.GetValue<string>("twitterHandle", null)
					};
					rivals.Add(rival);
				}
				// The static list is replaced only on success; a failed request leaves the
				// previous list in place.
				cachedRivals = rivals;
				onSuccess(rivals);
			} else {
				if (onFailed != null) {
					onFailed(status, responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!"));
				}
			}
		});
		// Returns whatever the static list holds when SendRequest returns. Unless the callback has
		// already run, that is the result of an earlier successful call, or an empty list if none
		// has succeeded.
		return cachedRivals;
	}
}
}
