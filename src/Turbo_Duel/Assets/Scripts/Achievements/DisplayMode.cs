namespace Achievements {
	// How an unlock is shown: silently (loading, merging, purchases) or with a notification.
	public enum DisplayMode {
		None,
		Notification
	}
}
