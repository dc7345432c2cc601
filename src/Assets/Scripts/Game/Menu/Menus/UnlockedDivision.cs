/*
 * DoBack is overridden with an empty body. Update routes a released Accelerate button, outside
 * scene loads and menu transitions, to that same DoBack before running the base update.
 */
using UnityEngine;

public class UnlockedDivision : Menu 
{
	public override void OnExit()
	{
		string selectableDivision = null;
		
		for (int i = 0; i < Divisions.instance.divisions.Count; i++)
		{
			DivisionDescriptor div = Divisions.instance.divisions[i];
			
			if (div.unlocked == false)
			{
				break;
			}
			
			selectableDivision = div.filename;
		}
	}
	
	protected override void DoBack() {}
	
	protected override void Update()
	{
		if (!SceneLoader.isLoading && !MenuSystem.instance.IsTransitioning() && Drasania.Input.GetButtonUp("Accelerate"))
		{
			DoBack();
		}
		
		base.Update();
	}
}
