/*
 * Builds a horizontal row of division buttons, shows overall completion as an animated fill bar,
 * and opens a division's track list once its tracks check out. Awake creates one button per
 * division and stores them in divisionButtons. OnEnable reads every division's status into those
 * buttons and computes the target progress. Update then animates the bar towards that target after
 * a short delay. Clicks reach ClickDivision with the button's index.
 */
using System.Collections.Generic;

using UnityEngine;

using StateChanges;

public class DivisionSelect : Menu
{
	[SerializeField]
	private DivisionButton divisionButtonPrefab;
	[SerializeField]
	private HelpArrow helpArrow;
	[SerializeField]
	private Transform divisionsPanel;
	[SerializeField]
	private float divisionSpacingX;
	[SerializeField]
	private UISprite progressFill;
	[SerializeField]
	private UILabel progressLabel;
	[SerializeField]
	private UIScrollView scrollView;
	[SerializeField]
	private UIGrid grid;
	[SerializeField]
	private UIPanel panel;
	/// <summary>
	/// One button per entry of Divisions.instance.divisions, in the same order, so index i here
	/// matches division i.
	/// </summary>
	private List<DivisionButton> divisionButtons;
	/// <summary>
	/// Counts down before the bar starts animating; the finished animation sets it to 0, which
	/// disables both branches in Update.
	/// </summary>
	private float timer = 0.5f;
	private float progress = 0.0f;
	/// <summary>
	/// Begins at 0.1 rather than 0, which keeps the ratio progress / animationProgress in Update
	/// finite.
	/// </summary>
	private float animationProgress = 0.0f;

	void Awake()
	{
		var divisions = Divisions.instance.divisions;
		divisionButtons = new List<DivisionButton>();

		for (int i = 0; i < divisions.Count; ++i)
		{
			var b = Instantiate(divisionButtonPrefab) as DivisionButton;

			var t = b.button.transform;
			var lp = t.localPosition;
			// Buttons are spaced evenly along x: with a spacing of 200, button 3 sits at x = 600.
			lp.x = i * divisionSpacingX;
			t.localPosition = lp;

			b.button.clickTarget = this;
			// The index is stored as a string argument; OnClickDivision parses it back to pick the
			// division.
			b.button.arguments.Add(i.ToString());

			divisionsPanel.AddChild(b.transform);
			panel.Refresh();
			divisionButtons.Add(b);

			// The help arrow is moved under the first button only, and only when one is assigned.
			if (i == 0 && helpArrow != null)
			{
				b.button.transform.AddChild(helpArrow.transform);
				helpArrow.SetTargetButton(b.button);
			}

			b.gameObject.SetActive(true);
		}
	}

	void OnEnable()
	{
		int completed = 0;
		int total = 0;
		DivisionButton firstLocked = null;

		var divisions = Divisions.instance;

		// Assumes Awake already filled divisionButtons and that the division count has not changed
		// since.
		for (int i = 0; i < divisionButtons.Count; ++i)
		{
			var d = divisions.divisions[i];
			var db = divisionButtons[i];

			// Called for each division before its counts and unlocked flag are read below.
			divisions.CheckDivisionUnlocked(null, false, false, false, false, d);

			int divisionCompleted;
			int divisionAced;
			d.CountCompletedTracks(out divisionCompleted, out divisionAced);

			completed += divisionCompleted + divisionAced;

			db.UpdateStatus(d, divisionCompleted, divisionAced);

			// Each track is worth two points, one for completion and one for an ace: 10 tracks
			// with 6 completed and 2 aced give 8 of 20, so progress is 0.4.
			total += d.tracks.Count * 2;

			if (firstLocked == null && !d.unlocked)
				firstLocked = db;
		}

		progress = completed / (float)total;
		// The bar and label restart from zero on every enable so the animation replays.
		progressFill.fillAmount = 0.0f;
		progressLabel.text = "0% 已完成";
		animationProgress = 0.1f;
		timer = 0.5f;

		// Only the first locked division, in list order, is scrolled into view.
		if (firstLocked)
		{
			StartCoroutine(ScrollToItem(firstLocked));
		}
	}

	System.Collections.IEnumerator ScrollToItem(DivisionButton item)
	{
		// Waits 0.1 s before moving the panel.
		yield return new WaitForSeconds(0.1f);

		var itemPos = item.offset.localPosition;
		var pos = divisionsPanel.localPosition;
		// Shifts the panel left by the item's offset and the scroll view's own x, so the item
		// lines up with the scroll view.
		pos.x = -itemPos.x - scrollView.transform.localPosition.x;
		divisionsPanel.transform.localPosition = pos;

		// A press and release followed by RestrictWithinBounds pulls the moved content back inside
		// the scroll view's bounds.
		scrollView.Press(true);
		scrollView.Press(false);
		scrollView.RestrictWithinBounds(false);

	}

	protected override void Update()
	{
		base.Update();

		if (timer > 0)
		{
			timer -= Time.deltaTime;
		}
		else if (timer < 0)
		{
			if (animationProgress < progress)
			{
				progressFill.fillAmount = animationProgress;
				progressLabel.text = string.Empty + (int)(100 * animationProgress) + "% 已完成";

				// The step shrinks as the bar nears its target: with progress 0.4,
				// animationProgress 0.1 and a 0.016 s frame, the step is 0.016 × 0.5 × (4 − 0.95)
				// ≈ 0.024; near the end the 0.005 floor keeps it moving.
				animationProgress += Mathf.Max(0.005f, Time.deltaTime * 0.5f * (progress / animationProgress - 0.95f));
			}
			else
			{
				// Snaps to the exact target, which also covers a target below the 0.1 start value.
				progressFill.fillAmount = progress;
				progressLabel.text = string.Empty + (int)(100 * progress) + "% 已完成";
				animationProgress = progress;
				timer = 0.0f;
			}
		}
	}

	public override void OnEnter()
	{
	}

	void OnClickDivision(MenuButton.ClickEvent e)
	{
		ClickDivision(int.Parse(e.arguments[0]));
	}

	public void ClickDivision(int index)
	{
        DivisionDescriptor division = Divisions.instance.divisions[index];
		// Success stores the division and pushes the track list; failure shows an error alert; the
		// third callback does nothing.
		MonoSingleton<TurboNet>.instance.trackChecker.CheckDivision(division,
			() =>
			{
				Divisions.instance.currentDivision = division;
				var m = MonoSingleton<MenuSystem>.instance.CreateMenu<TrackSelect>();
				MonoSingleton<MenuSystem>.instance.Push(m);
			},
			(msg) =>
			{
				Alert.ShowError("Unable to download tracks.\nPlease verify your Internet connection and try again.", msg, Alert.Type.Ok, null);
			},
			() =>
			{
			}
		);
	}

	protected override void DoContextMenu()
	{
		MonoSingleton<MenuSystem>.instance.Push("Options");
	}

	protected override void DoNextMenu()
	{
		// The next-menu action always opens the first division.
		ClickDivision(0);
	}
}
