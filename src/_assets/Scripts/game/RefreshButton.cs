using UnityEngine;

// A refresh button that shows what the refresh is doing: the button when idle, a spinner while loading, a warning after a failure.
public class RefreshButton : MonoBehaviour
{
	public enum State
	{
		Normal,
		Loading,
		Failure
	}

	[SerializeField] private GameObject normalIcon;
	[SerializeField] private GameObject loadingIcon;
	[SerializeField] private GameObject failureIcon;

	private State m_state;

	public State state
	{
		get { return m_state; }
		set
		{
			m_state = value;
			SetActive(normalIcon, value == State.Normal);
			SetActive(loadingIcon, value == State.Loading);
			SetActive(failureIcon, value == State.Failure);
			Collider clickArea = GetComponent<Collider>();
			if (clickArea != null)
				clickArea.enabled = value != State.Loading;
		}
	}

	private static void SetActive(GameObject obj, bool active)
	{
		if (obj != null)
			obj.SetActive(active);
	}
}
