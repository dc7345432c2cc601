using System.Collections.Generic;
using System.IO;
using UnityEngine;

// The game's texts by key, read from Language/<system language>.txt ("KEY=text" lines, \n for a new line) in the
// content folder, or English.txt when there is no file for the language. A key without a text shows as itself.
public static class Language
{
	private static Dictionary<string, string> texts;

	public static string Get(string key)
	{
		if (texts == null)
			Load();
		string text;
		return texts.TryGetValue(key, out text) ? text : key;
	}

	private static void Load()
	{
		texts = new Dictionary<string, string>();
		string folder = Path.Combine(Paths.AppContentDataPath, "Language");
		string path = Path.Combine(folder, Application.systemLanguage + ".txt");
		if (!File.Exists(path))
			path = Path.Combine(folder, "English.txt");
		if (!File.Exists(path))
		{
			Debug.LogWarning("No texts found in " + folder);
			return;
		}
		foreach (string line in File.ReadAllLines(path))
		{
			int split = line.IndexOf('=');
			if (split > 0 && !line.StartsWith("#"))
				texts[line.Substring(0, split).Trim()] = line.Substring(split + 1).Replace("\\n", "\n");
		}
	}
}
