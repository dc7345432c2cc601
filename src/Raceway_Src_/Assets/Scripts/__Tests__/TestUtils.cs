/*
 * Asserts that a captured network request has the expected shape. The short overload passes null
 * for the request object and servlet path, which skips the URL check. The long overload then
 * checks the optional blob and parses the json parameter into an envelope that must carry game,
 * platform, version and data. Finally it compares each required parameter with the data
 * dictionary, choosing the check by the type of the expected value.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using SU = SharpUnit;

using MiniJSON;

using Drasania.Net;

public static class TestUtils
{

	public static void ValidateTurboNetRequest(IDictionary<string, object> latestParameters,
		IDictionary<string, object> requiredParameters,
		bool blobRequired = false)
	{
		ValidateTurboNetRequest(null, null, latestParameters, requiredParameters, blobRequired);
	}

	public static void ValidateTurboNetRequest(
		TestingWWW www, string servletPath,
		IDictionary<string, object> latestParameters,
		IDictionary<string, object> requiredParameters,
		bool blobRequired = false)
	{

		// Validate URL first, to the extent we can
		if(servletPath != null) {
			// The failure message prints the URL after the base URL and one separator character,
			// so it expects the URL to begin with TNRequestHandler.turbonetUrl.
			SU.Assert.True(www.url.Contains(servletPath), "Expected the called servlet to be '"+ servletPath +"', but it was '" + www.url.Substring(TNRequestHandler.turbonetUrl.Length + 1) + "'");
		}

		// Validate the request first
		if(blobRequired) {
			// A required blob must be present, non-null and a byte[]; when no blob is required, a
			// key that holds null still counts as absent.
			SU.Assert.True(latestParameters.ContainsKey("blob") && latestParameters["blob"] != null, "Expected a blob, there was none");
			SU.Assert.Equal(typeof(byte[]), latestParameters["blob"].GetType(), "blob must be byte[]");
		} else {
			SU.Assert.False(latestParameters.ContainsKey("blob") && latestParameters["blob"] != null, "Did not expect a blob");
		}

		SU.Assert.True(latestParameters.ContainsKey("json") && latestParameters["json"] != null, "Expected key: json");
		Dictionary<string, object> json = Json.Deserialize(latestParameters["json"] as string) as Dictionary<string, object>;
		SU.Assert.True(json.ContainsKey("game") && json["game"] != null, "Expected key: game");
		SU.Assert.True(json.ContainsKey("platform") && json["platform"] != null, "Expected key: platform");
		SU.Assert.True(json.ContainsKey("version") && json["version"] != null, "Expected key: version");
		SU.Assert.True(json.ContainsKey("data") && json["data"] != null, "Expected key: data");

		Dictionary<string, object> data = json["data"] as Dictionary<string, object>;

		foreach(KeyValuePair<string, object> p in requiredParameters) {
			// A null expected value means the key must be missing from data or hold null.
			if(p.Value != null) {
				// Expected values of types not handled below are checked only for presence and a
				// non-null value.
				SU.Assert.True(data.ContainsKey(p.Key), "Expected key: " + p.Key);
				SU.Assert.NotNull(data[p.Key]);
				// An IList<string> is not an IList<object>, so without this it would miss the list
				// branch and get only the presence check.
				if(p.Value is IList<string>) {
					throw new ArgumentException("Only IList<object> is supported, not IList<string>");
				} else if(p.Value is IList<object>) {
					SU.Assert.True(data[p.Key] is IList<object>, "Expected a List<object> at '" + p.Key + "', but it was a '" + data[p.Key].GetType());
					var expectedList = p.Value as IList<object>;
					// The actual list is copied and each matched element is removed, so order is
					// ignored but counts matter: expected [a, a] against actual [a, b] fails on
					// the second a.
					var actualList = new List<object>(data[p.Key] as IList<object>);
					SU.Assert.Equal(expectedList.Count, actualList.Count, "Expected the list '" + p.Key + "' to be length " + expectedList.Count + " but it was " + actualList.Count);
					for(int i = 0; i < expectedList.Count; i++) {
						SU.Assert.True(actualList.Contains(expectedList[i]), "Expected element '" + expectedList[i] + "' to exist in list '" + p.Key + "', but it didn't (or we expected 2 but found only 1)");
						actualList.Remove(expectedList[i]);
					}
				} else if(p.Value is IDictionary<string, object>) {
					SU.Assert.True(data[p.Key] is IDictionary<string, object>, "Expected a Dictionary<string, object> at '" + p.Key + "', but it was a '" + data[p.Key].GetType());
					var expectedDict = p.Value as IDictionary<string, object>;
					var actualDict = data[p.Key] as IDictionary<string, object>;
					// Dictionaries must have the same key count and an equal value for each key;
					// matched keys are removed from the deserialized dictionary as the loop goes.
					SU.Assert.Equal(expectedDict.Keys.Count, actualDict.Keys.Count, "Expected the dictionary '" + p.Key + "' to be size " + expectedDict.Keys.Count + " but it was " + actualDict.Keys.Count);
					foreach(string k in expectedDict.Keys) {
						SU.Assert.True(actualDict.ContainsKey(k), "Expected key '" + k + "' to exist in dictionary '" + p.Key + "', but it didn't (or we expected 2 but found only 1)");
						SU.Assert.Equal(expectedDict[k], actualDict[k], "Expected key '" + k + "' of dictionary '" + p.Key + "' to have value '" + expectedDict[k] + "' but it is '" + actualDict[k] + "'");
						actualDict.Remove(k);
					}
				} else if(p.Value is string) {
					SU.Assert.Equal(typeof(string), data[p.Key].GetType(), "Expected '" + p.Key + "' to be type 'string', but it was '" + data[p.Key].GetType() + "'");
					SU.Assert.Equal(p.Value as string, data[p.Key] as string, "Expected value " + p.Value + ", got " + data[p.Key]);
				} else if(p.Value is int) {
					// Expected int values must arrive as Int64, the integer type the JSON parser
					// yields, and are compared after widening to long.
					SU.Assert.Equal(typeof(long), data[p.Key].GetType(), "Expected '" + p.Key + "' to be type 'Int64', but it was '" + data[p.Key].GetType() + "'");
					int value = (int)p.Value;
					long dataValue = (long)data[p.Key];
					SU.Assert.True(value == dataValue, "Expected value " + p.Value + ", got " + data[p.Key]);
				}
			} else {
				SU.Assert.False(data.ContainsKey(p.Key) && data[p.Key] != null, "Expected key to not exist: " + p.Key + ". It does, and has value: " + (data.ContainsKey(p.Key) ? data[p.Key] : "null"));
			}
		}
	}
}
