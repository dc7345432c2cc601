/*
 * CoroutineReturn is the wait object that RadicalRoutine polls each frame. WaitForAnimation
 * computes finished from a GameObject's legacy Animation state, and the TaskHelpers extensions
 * build it in time mode or weight mode.
 */
using UnityEngine;

public class CoroutineReturn {
	public virtual bool finished { get; set; }
	public virtual bool cancel { get; set; }
}

public class WaitForAnimation : CoroutineReturn {
	public WaitForAnimation(GameObject go, string name, float time = 1.0f, float weight = -1) {
		startFrame = Time.frameCount;
		_go = go;
		_name = name;
		_time = Mathf.Clamp01(time);
		_weight = weight;
	}
	
	public string name { get {
		return _name;
	} }
	
	public override bool finished { 
		get {
			// finished stays false until two frames after construction.
			if (Time.frameCount <= startFrame + 1) {
				return false;
			}

			// Time mode (weight -1) is done once the clip is disabled, reaches the normalized
			// time, or has zero weight or speed.
			if (_weight == -1) {
				return !_go.animation[_name].enabled || _go.animation[_name].normalizedTime >= _time || _go.animation[_name].weight == 0 || _go.animation[_name].speed == 0;
			} else {
				// Weight mode: targets below 0.5 wait for the weight to fall to the target, others
				// wait for it to rise to it.
				if (_weight < 0.5) {
					return _go.animation[_name].weight <= Mathf.Clamp01(_weight);
				} else {
					return _go.animation[_name].weight >= Mathf.Clamp01(_weight);
				}
			}
		}
		set {
			base.finished = value;
		}
	}
	
	private GameObject _go;
	private string _name; 
	private float _time;
	private float _weight;
	int startFrame;
}

public static class TaskHelpers {
	public static WaitForAnimation WaitForAnimation(this GameObject go, string name, float time = 1.0f) {
		return new WaitForAnimation(go, name, time, -1);
	}
	
	public static WaitForAnimation WaitForAnimationWeight(this GameObject go, string name, float weight = 0.0f) {
		return new WaitForAnimation(go, name, 0, weight);
	}
}
