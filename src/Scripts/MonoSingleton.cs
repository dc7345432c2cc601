using UnityEngine;

public abstract class MonoSingleton<T> : FMOOD.Internal.MonoSingleton<T> where T : MonoSingleton<T>
{
	public static new T instance
	{
		get
		{
			// A new object's Awake registers and initializes it once.
			if (!hasInstance && FindObjectOfType(typeof(T)) == null)
				new GameObject(typeof(T).ToString(), typeof(T));
			return FMOOD.Internal.MonoSingleton<T>.instance;
		}
	}

	// The instance if there is one, without making one.
	public static T weakInstance
	{
		get { return hasInstance ? m_instance : null; }
	}

	public static void EnsureExistance()
	{
		if (instance == null)
			Debug.LogError("No instance of " + typeof(T) + " could be created.");
	}

	protected virtual void OnDestroy()
	{
		if (m_instance == this)
			m_instance = null;
	}
}
