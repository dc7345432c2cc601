using UnityEngine;

// An arrow bobbing above the button the player should press next; it goes away once that button is clicked.
public class HelpArrow : MonoBehaviour
{
	[SerializeField] private float bobHeight = 12f;
	[SerializeField] private float bobSpeed = 5f;

	private MenuButton targetButton;
	private Vector3 restPosition;

	public void SetTargetButton(MenuButton button)
	{
		targetButton = button;
		restPosition = transform.localPosition;
		gameObject.SetActive(true);
	}

	// Sent with the target button's click, as the arrow sits on the button.
	void OnClick()
	{
		gameObject.SetActive(false);
	}

	void Update()
	{
		if (targetButton == null)
			return;
		float height = Mathf.Abs(Mathf.Sin(Time.time * bobSpeed)) * bobHeight;
		transform.localPosition = restPosition + new Vector3(0f, height, 0f);
	}
}
