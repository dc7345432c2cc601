/*
 * Shows career totals as completed/total and aces/total, and places the two mode buttons at their
 * anchor objects. Both mode buttons open the division select menu. Before pushing it, they record
 * the chosen mode in the static chosenMode.
 */
using UnityEngine;

public class GameMode : Menu
{
	/// <summary>
	/// Static, so it keeps the last choice across menu instances; it starts as Career.
	/// </summary>
	public static GameSystem.GameMode chosenMode = GameSystem.GameMode.Career;

	[SerializeField] UILabel labelFlags;
	[SerializeField] UILabel labelAces;
    [SerializeField] GameObject goCareerButton;
    [SerializeField] GameObject goTimeAttackButton;
    [SerializeField] GameObject pointCareer;
    [SerializeField] GameObject pointTimeAttack;

	protected override void Start()
	{
		base.Start();

		var d = Divisions.instance;
		int completed, aces;
		d.CountCompletedTracks(out completed, out aces);
		int totalTracks = d.NumTracks;

		labelFlags.text = string.Format("{0}/{1}", completed, totalTracks);
		labelAces.text = string.Format("{0}/{1}", aces, totalTracks);
        goCareerButton.transform.localPosition = pointCareer.transform.localPosition;
        goTimeAttackButton.transform.localPosition = pointTimeAttack.transform.localPosition;
    }

	void OnClickCareer()
	{
		var m = MonoSingleton<MenuSystem>.instance;
		var divisionMenu = m.CreateMenu<DivisionSelect>();
		// The mode is set before the push so it is already in place when the division menu comes
		// up.
		chosenMode = GameSystem.GameMode.Career;
		m.Push(divisionMenu);
	}

	void OnClickTimeAttack()
	{
		var m = MonoSingleton<MenuSystem>.instance;
		var divisionMenu = m.CreateMenu<DivisionSelect>();
		chosenMode = GameSystem.GameMode.ReplayAttack;
		m.Push(divisionMenu);
	}

	protected override void DoContextMenu()
	{
		MonoSingleton<MenuSystem>.instance.Push("Options");
	}

	protected override void DoNextMenu()
	{
		// The next-menu action acts like the career button.
		OnClickCareer();
	}
}
