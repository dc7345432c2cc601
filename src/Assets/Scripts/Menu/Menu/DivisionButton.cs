using UnityEngine;

// One division in the division select: its name, how many tracks are completed and aced, and whether it is locked.
public class DivisionButton : MonoBehaviour
{
	public MenuButton button;
	public Transform offset;

	[SerializeField] private UILabel nameLabel;
	[SerializeField] private UILabel progressLabel;
	[SerializeField] private UISprite progressFill;
	[SerializeField] private GameObject lockedIcon;

	public void UpdateStatus(DivisionDescriptor division, int completed, int aced)
	{
		int total = division.tracks.Count;
		if (nameLabel != null)
			nameLabel.text = division.name;
		if (progressLabel != null)
			progressLabel.text = completed + "/" + total;
		if (progressFill != null)
			progressFill.fillAmount = total > 0 ? (completed + aced) / (2f * total) : 0f;
		if (lockedIcon != null)
			lockedIcon.SetActive(!division.unlocked);
	}
}
