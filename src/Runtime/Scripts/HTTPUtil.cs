/*
 * Splits a query string into a dictionary on '?' and '&', taking the text before the first '=' of
 * each part as key and what follows as value. A later duplicate key overwrites the earlier one,
 * and a key without a value maps to null.
 */
using System.Collections.Generic;

public class HTTPUtil 
{
	// does not try to unescape key/values
	
	public static Dictionary<string, string> ParseQueryString(string queryString) {
		// Example: "?a=1&b&c=" gives a → "1", b → null and c → null; an empty token before '=' is
		// skipped, so "=x" yields x → null.
		Dictionary<string, string> parameters = new Dictionary<string, string>();
		
		if (queryString == null)
			return parameters;

		string key = null;
		int startOfToken = 0;
		for (int i = 0; i < queryString.Length; i++) {
			switch (queryString[i]) {
			case '?':
			case '&':
				EndQueryStringToken(queryString, parameters, key, startOfToken, i);
				key = null;
				startOfToken = i + 1;
				break;
			// A second '=' closes the pair early: "a=b=c" stores a → "b", then c becomes a key
			// with value null.
			case '=':
				var token = queryString.Substring(startOfToken, i - startOfToken);
				if (token.Length > 0) {
					if (key == null)
						key = token;
					else {
						EndQueryStringToken(queryString, parameters, key, startOfToken, i);
						key = null;
					}
				}
				startOfToken = i + 1;   
                break;
			}
		}
		EndQueryStringToken(queryString, parameters, key, startOfToken, queryString.Length);
		
		return parameters;
	}
	
	private static void EndQueryStringToken(string queryString, Dictionary<string, string> dict, string key, int start, int i) {
		var value = queryString.Substring(start, i - start);

		string valueStr = null;
		if (value.Length > 0) {
			if (key == null)
				key = value;
			else
				valueStr = value;
		}

		if (key != null)
			dict[key] = valueStr;
	}
}
