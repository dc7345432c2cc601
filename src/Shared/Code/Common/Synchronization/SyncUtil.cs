/*
 * Local counts as newer when it is not ahead of the known server clock and either the server time
 * is ahead of it or local ≥ server. With no server clock, local ≥ server decides.
 */
using System;

public static class SyncUtil {
	public static bool IsLocalNewerThanServer (DateTime local, DateTime server) {
		DateTime? st = TimeUtil.serverTimeAccurate;
		if (st != null) {
			if (st != null && local <= st.Value && st != null && server <= st.Value) return local >= server;
			if (st != null && local <= st.Value && st != null && server > st.Value) return true;
		} else {
			return local >= server;
		}
		return false;
	}
}
