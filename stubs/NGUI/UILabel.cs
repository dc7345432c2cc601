// Stand-in for NGUI's UILabel (NGUI UI library, not available here): a text widget keeping its text, font
// settings and colours. With no font engine, text is measured as fixed-width glyphs of half the font size.
using System;
using UnityEngine;

public class UILabel : UIWidget
{
	public enum Alignment { Automatic, Left, Center, Right, Justified }

	string mText = "";
	public Color effectColor = Color.black;
	public int fontSize = 16;
	public int maxLineCount;
	public Font trueTypeFont;
	public Alignment alignment = Alignment.Automatic;

	public string text
	{
		get { return mText; }
		set
		{
			string v = value ?? "";
			if (v == mText) return;
			mText = v;
			MarkAsChanged();
		}
	}

	// Size of the text as printed: the longest line and the number of lines (capped by maxLineCount).
	public Vector2 printedSize
	{
		get
		{
			if (mText.Length == 0) return Vector2.zero;
			string[] lines = mText.Split('\n');
			int count = maxLineCount > 0 ? Math.Min(maxLineCount, lines.Length) : lines.Length;
			int longest = 0;
			for (int i = 0; i < count; i++) longest = Math.Max(longest, lines[i].Length);
			return new Vector2(longest * fontSize * 0.5f, count * fontSize);
		}
	}
}
