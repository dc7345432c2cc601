/*
 * Before the base popup starts, replaces its Messages with the set configured for the device's
 * system language. The first matching entry wins; with no match, the configured messages stay.
 */
using System;
using UnityEngine;

public class LocalizedMultiMessagePopup : MultiMessagePopup
{
	[Serializable]
	public class MessageLanguage
	{
		public SystemLanguage language;
		public string[] messages;
	}

	[SerializeField]
	private MessageLanguage[] localizations;

	protected override void Start()
	{
		if (localizations != null)
		{
			SystemLanguage language = Application.systemLanguage;
			// Portuguese uses the Spanish messages.
			if (language == SystemLanguage.Portuguese)
			{	
				language = SystemLanguage.Spanish;
			}
			for (int i = 0; i < localizations.Length; i++)
			{
				if (localizations[i].language == language)
				{
					Messages = localizations[i].messages;
					break;
				}
			}
		}

		// Runs after the swap so the base Start sees the chosen messages.
		base.Start();
	}
}
