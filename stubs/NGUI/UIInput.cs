// Stand-in for NGUI's UIInput (NGUI UI library, not available here): a text field keeping its value (shown in
// its label, checked by onValidate, cut at characterLimit).
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class UIInput : MonoBehaviour
{
	public enum KeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }

	public delegate char OnValidate(string text, int charIndex, char addedChar);

	public static UIInput current;

	public UILabel label;
	public int characterLimit;
	public KeyboardType keyboardType = KeyboardType.Default;
	// Checks each character put in: returns it, another one, or '\0' to drop it.
	public OnValidate onValidate;
	public List<EventDelegate> onChange = new List<EventDelegate>();
	string mValue = "";

	public string value
	{
		get { return mValue; }
		set
		{
			string v = value ?? "";
			if (onValidate != null)
			{
				StringBuilder sb = new StringBuilder();
				foreach (char ch in v)
				{
					char c = onValidate(sb.ToString(), sb.Length, ch);
					if (c != '\0') sb.Append(c);
				}
				v = sb.ToString();
			}
			if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
			if (v == mValue) return;
			mValue = v;
			if (label != null) label.text = v;
			Notify(onChange);
		}
	}

	void Notify(List<EventDelegate> list)
	{
		UIInput previous = current;
		current = this;
		EventDelegate.Execute(list);
		current = previous;
	}
}
