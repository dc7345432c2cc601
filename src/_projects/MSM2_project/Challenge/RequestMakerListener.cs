using System;
using System.Collections.Generic;
using Drasania.Net;

// Waits for a set of RequestMakers; polled, it calls onSuccess once all succeeded, or onFailure once all ended and any failed.
public class RequestMakerListener : Pollable
{
	private readonly Action onSuccess;
	private readonly Action onFailure;
	private readonly List<RequestMaker> pending = new List<RequestMaker>();
	private bool anyFailed;
	private bool reported;

	public RequestMakerListener(Action onSuccess, Action onFailure)
	{
		this.onSuccess = onSuccess;
		this.onFailure = onFailure;
	}

	/// <summary>
	/// A maker added twice needs two Ended calls before Poll reports.
	/// </summary>
	internal void Wait(RequestMaker requestMaker)
	{
		pending.Add(requestMaker);
	}

	internal void Ended(RequestMaker requestMaker, bool success)
	{
		pending.Remove(requestMaker);
		// Any failure sticks, even from a maker never waited on.
		anyFailed |= !success;
	}

	public void Poll()
	{
		// With nothing pending, Poll reports success at once; reported limits it to one callback.
		if (reported || pending.Count > 0)
			return;
		reported = true;
		if (anyFailed)
			onFailure();
		else
			onSuccess();
	}
}
