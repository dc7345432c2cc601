/*
 * Shows a newly unlocked bike, dressed in the player's colours and number plate and posed from a
 * data file. Releasing Accelerate equips it and goes back.
 */
using UnityEngine;
using StateChanges;

public class UnlockedBike : Menu
{
	[SerializeField]
	private GameObject panel;
	[SerializeField]
	private UILabel bikeClassLabel;

	private BikePose bikePose;
	private int bikeNumber;
	private bool selected;

	void Awake()
	{
		var posePath = System.IO.Path.Combine(Paths.AppContentDataPath, "Menus/PitsBikePose.data");
		
		bikePose = new BikePose();
		bikePose.ReadFromFile(posePath);
		bikePose.CenterBikeAt(0, 0);
		
		// Without a GameSystem instance, the menu shows bike 6 by itself.
		if (!GameSystem.hasInstance)
		{
			Initialize(6);
		}
	}

	public void Initialize(int bikeNumber)
	{
		var me = PublicProfile.GetMe();

		var meSkin = me.playerSkin.bikeSkin;
		
		// The new skin uses the unlocked bike number but copies its colours and plate text from
		// the player's current skin.
		var skin = new BikeSkin(bikeNumber);
		
		skin.CopyColorsFromSkin(meSkin);

		skin.numberPlateText = meSkin.numberPlateText;

		Debug.Log(skin.numberPlateText);
		
		this.bikeNumber = bikeNumber;
		
		var bikeCustom = MenuBike.Create(skin, false, false, 60);
		
		bikeCustom.SetPose(bikePose);
		
		bikeCustom.transform.localPosition = new Vector3(25, 150, 0);
		
		panel.transform.AddChild(bikeCustom.transform);
		
		// Bike numbers are zero-based, so bike 6 is labelled "#7".
		bikeClassLabel.text = "#" + (bikeNumber + 1);
	}

	public override void OnExit()
	{
		GameAnalytics.UpdateSessionUserProperties();
	}
	
	protected override void Update()
	{
		if (!SceneLoader.isLoading && !MenuSystem.instance.IsTransitioning() && Drasania.Input.GetButtonUp("Accelerate"))
		{
			OnClickEquipBike();
		}
		
		base.Update();
	}
	
	private void OnClickEquipBike()
	{
		Debug.Log("Equip unlocked bike #" + (bikeNumber + 1));
	
		var profile = PublicProfile.GetMe();
		
		// Both bikeId and bikeClass are set to the same number before the profile is stamped and
		// saved.
		profile.playerSkin.bikeId = bikeNumber;
		profile.bikeClass = bikeNumber;
		
		profile.UpdateModificationDateAndSave();
		
		OnClickBack();
	}
}
