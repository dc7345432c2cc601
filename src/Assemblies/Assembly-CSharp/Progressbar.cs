using UnityEngine;

// A progress bar: value (0..1) fills the bar sprite and shows as a percentage.
public class Progressbar : MonoBehaviour
{
	[SerializeField] private UISprite fill;
	[SerializeField] private UILabel label;

	private float m_value;

	public float value
	{
		get { return m_value; }
		set
		{
			m_value = Mathf.Clamp01(value);
			if (fill != null)
				fill.fillAmount = m_value;
			if (label != null)
				label.text = Mathf.RoundToInt(m_value * 100f) + "%";
		}
	}
}
