using System.Collections.Generic;

/* A request that listeners can wait for. Refresh starts it (the subclass ignores a second start while one
 * runs) and registers the listener, which hears whether it succeeded or failed.
 */
public abstract class RequestMaker
{
	private readonly List<RequestMakerListener> listeners = new List<RequestMakerListener>();

	public void Refresh(RequestMakerListener listener)
	{
		// A listener already waiting is not added or told to Wait again.
		if (listener != null && !listeners.Contains(listener))
		{
			listeners.Add(listener);
			listener.Wait(this);
		}
		RefreshInternal();
	}

	protected abstract void RefreshInternal();

	protected void CallSuccess()
	{
		foreach (RequestMakerListener listener in TakeListeners())
			listener.Ended(this, true);
	}

	protected void CallFailure()
	{
		foreach (RequestMakerListener listener in TakeListeners())
			listener.Ended(this, false);
	}

	private List<RequestMakerListener> TakeListeners()
	{
		// Copied then cleared, so a listener re-registering from Ended waits for the next run.
		var taken = new List<RequestMakerListener>(listeners);
		listeners.Clear();
		return taken;
	}
}
