/*
 * Shows a congratulations screen naming the track; releasing Accelerate returns to the previous
 * menu, but only after scene loading and menu transitions have finished.
 */
using UnityEngine;

public class AcedCongrats : Menu
{
	[SerializeField]
	private UILabel trackNameLabel;
	
	public string trackName
	{
		get
		{
			return trackNameLabel.text;
		}
		set
		{
			trackNameLabel.text = value;
			trackNameLabel.MarkAsChanged();
		}
	}

	protected override void Start ()
	{
		base.Start();
	}

	public override void OnExit()
	{
		// Empty
	}
	
	protected override void Update()
	{
		if((SceneLoader.isLoading == false) && (MonoSingleton<MenuSystem>.instance.IsTransitioning() == false))
		{
			if(Drasania.Input.GetButtonUp("Accelerate"))
			{
				DoBack();
			}
		}
		
		base.Update();
	}
}
