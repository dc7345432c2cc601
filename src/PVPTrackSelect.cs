/*
 * Popup that lists challenge levels in fixed slots and reports the picked one. Init writes each
 * level into the slot with the same index, marking unseen and favourite levels and turning on only
 * the backgrounds that match the level's environment, while canBeClosed picks the close button and
 * title text. A track click turns the button's index argument into a ChallengeTrack for
 * onSelectedTrack, and both back paths only call onClose.
 */
using System.Collections.Generic;
using UnityEngine;

using static GameAnalytics;

public class PVPTrackSelect : Popup {
    [SerializeField]
    private UILabel[] trackLabels;

    [SerializeField]
    private UILabel titleLabel;

    [SerializeField]
    private GameObject closeButton;

    [SerializeField]
    private string newChallengeText;
    [SerializeField]
    private string returnChallengeText;

    private Drasania.Net.Level[] levels;

    [System.Serializable]
    public class TrackBackground {
        public string environmentId;
        public GameObject environment;
    }

    [System.Serializable]
    public class Tracks {
        public List<TrackBackground> trackBackgrounds;

        public UISprite favouriteIcon;

        public GameObject newIcon;
    }

    public List<Tracks> tracks;

    public System.Action<ChallengeTrack> onSelectedTrack;
    public System.Action onClose;

    /// <summary>
    /// Needs at least levels.Length entries in trackLabels and tracks, and extra slots are left
    /// untouched.
    /// </summary>
    public void Init(Drasania.Net.Level[] levels, bool canBeClosed) {
        this.levels = levels;
        for (int i = 0; i < levels.Length; i++) {
            Drasania.Net.Level level = levels[i];
            trackLabels[i].text = level.name;
            tracks[i].newIcon.SetActive(!ChallengeController.instance.IsLevelSeen(level));
            tracks[i].favouriteIcon.enabled = ChallengeController.instance.IsLevelFavourite(level);

            for (int x = 0; x < tracks[i].trackBackgrounds.Count; x++) {
                string environment = tracks[i].trackBackgrounds[x].environmentId;
                // A background is active only when its environmentId equals the environment
                // GetEnvironment returns for the level name.
                tracks[i].trackBackgrounds[x].environment.SetActive
                    (ChallengeTrack.GetEnvironment(level.name) == environment);
            }
        }
        this.closeButton.SetActive(canBeClosed);

        if(canBeClosed) {
            titleLabel.text = newChallengeText;
        } else {
            titleLabel.text = returnChallengeText;
        }
    }

    private void OnClickTrack(MenuButton.ClickEvent evnt) {
        if (evnt.arguments.Count > 0) {
            int index;
            // The argument must parse as an index inside levels; with three levels "2" picks
            // levels[2], while "5" or "x" only logs an error.
            if (int.TryParse(evnt.arguments[0], out index) && index >= 0 && index < levels.Length) {
                Drasania.Net.Level level = levels[index];
                ChallengeTrack track = new ChallengeTrack(level.id, level.name, 1);
                // onSelectedTrack is called with no null check, so it must be assigned before any
                // track is clicked.
                onSelectedTrack(track);
            } else {
                Debug.LogError("Someone borked a parameter");
            }
        } else {
            Debug.LogError("Someone forgot a parameter");
        }
    }

    /// <summary>
    /// Neither back path closes the popup itself; closing is left to onClose.
    /// </summary>
    protected override void OnClickBack() {
        if(onClose != null) {
            onClose();
        }
    }

    protected override void DoBack() {
        if(onClose != null) {
            onClose();
        }
    }
}
