using UnityEngine;
using System.Collections.Generic;

public class TutorialPopup : Popup {
	[System.Serializable]
	public class Language {
		public GameObject root;
		public List<GameObject> tutorialPages;
	}

	/// <summary>
	/// Each entry's root name must equal a SystemLanguage enum name, such as "English". Each entry
	/// needs at least one page.
	/// </summary>
	public List<Language> languages;
	public GameObject nextButton;
	public GameObject exitButton;

	private int curPage = 0;
	private Language currentLanguage;

	/// <summary>
	/// Hide all tutorial pages and show first page of current language
	/// </summary>
	void Reset() {
		for (int i = 0; i < currentLanguage.tutorialPages.Count; i++) {
			currentLanguage.tutorialPages[i].SetActive(i == 0);
		}

		nextButton.SetActive(true);
		exitButton.SetActive(false);
		curPage = 0;
	}

	/// <summary>
	/// Prepare texts according to system language
	/// </summary>
	public override void OnEnter() {
		SystemLanguage currentSysLng = Application.systemLanguage;
		bool currentFound = false;
		foreach (Language lng in this.languages) {
			// Exact name match. If several roots match, the last one becomes current.
			bool show = (lng.root.name == currentSysLng.ToString());
			if(show) {
				currentFound = true;
				currentLanguage = lng;
			}
			lng.root.SetActive(show);
			foreach (GameObject page in lng.tutorialPages) {
				page.SetActive(false);
			}
			// Show first page
			lng.tutorialPages[0].SetActive(true);
		}

		//No language found, get the first
		if(!currentFound) {
			// Falls back to the first entry, so languages must not be empty.
			this.currentLanguage = this.languages[0];
			currentLanguage.root.SetActive(true);
		}

		// Shows page 0 with Next visible and Exit hidden, even when there is only one page.
		this.Reset();
	}

	/// <summary>
	/// Peek next page or close if this is the last
	/// </summary>
	void OnClickNext() {
		// On the last page, Next closes the popup through DoBack.
		if (curPage < (currentLanguage.tutorialPages.Count - 1)) {
			currentLanguage.tutorialPages[curPage].SetActive(false);

			curPage++;
			currentLanguage.tutorialPages[curPage].SetActive(true);

			// On the last page Next is hidden and Exit is shown.
			nextButton.SetActive(curPage < (currentLanguage.tutorialPages.Count - 1));
			exitButton.SetActive(curPage == (currentLanguage.tutorialPages.Count - 1));
		} else {
			DoBack();
		}
	}
}
