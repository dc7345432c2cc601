/*
 * Wraps a coroutine so it can be cancelled and report completion. Values it yields pass through to
 * Unity, except CoroutineReturn objects, which are polled once per frame until finished or
 * cancelled. Create keeps the instance for Cancel and the event hooks; Run hides it.
 */
using System;
using System.Collections;
using UnityEngine;

public class RadicalRoutine {
	public event Action Cancelled;
	public event Action Finished;
	private bool cancel;
	
	public void Cancel() {
		cancel = true;
	}
	
	public static IEnumerator Run(IEnumerator extendedCoRoutine) {
		return new RadicalRoutine().Execute(extendedCoRoutine);
	}
	
	public IEnumerator enumerator;
	public static RadicalRoutine Create(IEnumerator extendedCoRoutine) {
		var result = new RadicalRoutine();
		result.enumerator = result.Execute(extendedCoRoutine);
		return result;
	}
	
	private IEnumerator Execute(IEnumerator extendedCoRoutine) {
		while (!cancel && extendedCoRoutine != null && extendedCoRoutine.MoveNext()) {
			var v = extendedCoRoutine.Current;
			var cr = v as CoroutineReturn;
			if (cr != null) {
				if (cr.cancel) {
					cancel = true;
					break;
				}
				
				while (!cr.finished) {
					if (cr.cancel) {
						cancel = true;
						break;
					}
					yield return new WaitForEndOfFrame();
				}
			} else {
				yield return v;
			}
		}
		
		// Cancelled fires only after a cancel, while Finished fires after either a cancel or
		// normal completion.
		if (cancel && Cancelled != null) {
			Cancelled();
		}
		
		if (Finished != null) {
			Finished();
		}
	}
}
