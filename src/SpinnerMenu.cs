/*
 * Shows a SharedActivityPopup with Init's text and cancel callback on entering this menu, and
 * hides it on exit.
 */
using UnityEngine;

public class SpinnerMenu : Menu
{
	SharedActivityPopup spinner = new SharedActivityPopup();
	private string text;
	private System.Action onCancel;
	
	public void Init(string text, System.Action onCancel)
	{
		this.text = text;
		this.onCancel = onCancel;
	}
	
	public override void OnEnter()
	{
		spinner.Show(
			text,
			onCancel);
	}
	
	public override void OnExit()
	{
		spinner.Hide();
	}
	
	/// <summary>
	/// Back, context and next inputs are ignored.
	/// </summary>
	protected override void DoBack() {}
	protected override void DoContextMenu() {}
	protected override void DoNextMenu() {}
}
