/*
 * Drives an off-screen distance indicator for an opponent's replay bike and runs track-specific
 * tutorial popups. Start caches the HUD camera and the original digit positions. Set projects the
 * opponent onto the UI canvas and pins the arrow near the canvas edge. It shows the distance only
 * when the opponent is off-canvas and more than 5 units away. Set then checks persisted
 * PlayerPrefs flags to trigger tutorial steps by the player's distance from the world origin.
 * Delayed popups and hint hiding go through name-based Invoke calls.
 */
using System;
using UnityEngine;

/// <summary>
/// 存储雷达模块的对手的对象，以及小箭头的算法
/// </summary>
public class OpponentArrow : MonoBehaviour
{
	/// <summary>
	/// World distances are divided by this before display. For example, 25 world units shows as 10.
	/// </summary>
	private const float magicScale = 2.5f; // it's unknown any tricks on what it's used for

	// UI Nodes
	[SerializeField]
	private UIRoot uiRoot;
	[SerializeField]
	private GameObject arrow;
	[SerializeField]
	private GameObject distance;
	[SerializeField]
	private UISprite d0;
	[SerializeField]
	private UISprite d1;
	[SerializeField]
	private UISprite d2;
	[SerializeField]
	private UISprite d3;
	[SerializeField]
	private UISprite dM;
	
	// Initial offsets of numbers
	private Vector2 d0Pos;
	private Vector2 d1Pos;
	private Vector2 d2Pos;
	private Vector2 d3Pos;
	private Vector2 dMPos;
	
	// Caches
	private Camera hudCamera;
	private Vector2 p1;
	private Vector2 p2;
	/// <summary>
	/// Lets Set skip rewriting the sprites while the rounded distance stays the same.
	/// </summary>
	private int lastDistance;

	public GameObject left;
	public GameObject rigth;
	public GameObject top;
	public float timecount=0f;
	public GameObject plan;
	// static objects
	private static readonly string[] cachedDigits = new string[10] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };

	void Start()
	{
		timecount=0f;
		hudCamera = uiRoot.gameObject.GetComponentInChildren<Camera>();
		// Set reads these cached positions, so Start must run before the first Set call.
		d0Pos = d0.cachedTransform.localPosition;
		d1Pos = d1.cachedTransform.localPosition;
		d2Pos = d2.cachedTransform.localPosition;
		d3Pos = d3.cachedTransform.localPosition;
		dMPos = dM.cachedTransform.localPosition;
	}

	/// <summary>
	/// Set new opponent data
	/// </summary>
	/// <param name="bike">Opponent's replay bike</param>
	/// <param name="player">current player bike</param>
	public void Set(ReplayBike bike, PlayerBike player)
	{
		float screenRatio = (float)Screen.width / (float)Screen.height;
		float screenHeight = uiRoot.manualHeight;

		Vector2 obj = Camera.main.WorldToScreenPoint(bike.replayBikeNode [BikePart.Body].spriteTransform.position);
		// Converts pixels to canvas units. On a 1920x1080 screen with manualHeight 720, the canvas
		// is 1280x720 with its middle at (640,360), so pixel (1920,540) becomes bonesPos (640,0).
		Vector2 fromMidle = obj / (float)Screen.height * screenHeight;

		Vector2 canvasSize = new Vector2(screenRatio * screenHeight, screenHeight);
		Vector2 canvasMidlePos = canvasSize / 2f;
		Vector2 bonesPos = fromMidle - canvasMidlePos; // new position of arrow with respect to midle of the screen
		Vector2 unclampedPos = bonesPos;

		// 箭头限制在屏幕的周长边界
		if (Mathf.Abs (bonesPos.x) > Mathf.Abs (bonesPos.y)) 
		{
			// Scales the vector so its larger axis sits 100 units inside the edge while keeping
			// its direction. In the example above, (640,0) becomes (540,0).
			bonesPos /= Mathf.Abs (bonesPos.x) / (canvasMidlePos.x - 100f);
		} else 
		{
			bonesPos /= Mathf.Abs (bonesPos.y) / (canvasMidlePos.y - 100f);
		}

		// check margins (give 100 px additionally)
		Vector2 responseHalfArea = new Vector2(-canvasMidlePos.x + 100, -canvasMidlePos.y + 100);
		Vector2 responseFullArea = new Vector2(canvasMidlePos.x - 100, canvasMidlePos.y - 100);


		// bike change make arrow shows
		bool isInResponseArea = (unclampedPos.x + 100 < responseHalfArea.x || unclampedPos.x - 100 > responseFullArea.x ||
		                         unclampedPos.y + 100 < responseHalfArea.y || unclampedPos.y - 100 > responseFullArea.y);

		// Convert.ToInt32 rounds to the nearest integer, with ties going to the even value, so
		// 12.5 becomes 12.
		int distance = Convert.ToInt32((bike.bikePos - player.bikePos).magnitude / magicScale);
		// Measured from the world origin, not from the opponent. It drives only the tutorial
		// triggers.
		int playerDistance = Convert.ToInt32(player.bikePos.magnitude / magicScale);
		bool showDistance = distance > 5; // a litle bit hide "0" that is near player
		bool show = isInResponseArea && (showDistance);

		// 距离小于5米时不显示
		this.distance.SetActive(show);
		if (show)
		{
			// set arrow angle
			Transform arrow = this.arrow.transform;
			// Scaling preserved the direction, so the clamped vector gives the same angle as the
			// raw one.
			arrow.localRotation = Quaternion.AngleAxis(Mathf.Atan2(bonesPos.y, bonesPos.x) * Mathf.Rad2Deg, Vector3.forward);

			// set number position
			Transform number = this.distance.transform;
			number.localPosition = bonesPos;
            
			// set real distance
			if (distance != lastDistance)
			{
				lastDistance = distance;

				int dist = distance;
				// Splits off digits from the right. For 347, d3=7, d2=4, d1=3, and d0 is disabled.
				// Leading zeros are hidden, d3 is never disabled, and values of 10000 or more show
				// only their last four digits. The cached strings avoid formatting a new string
				// each time.
				d3.spriteName = cachedDigits[dist % 10]; dist /= 10;
				d2.spriteName = cachedDigits[dist % 10]; d2.enabled = dist > 0; dist /= 10;
				d1.spriteName = cachedDigits[dist % 10]; d1.enabled = dist > 0; dist /= 10;
				d0.spriteName = cachedDigits[dist % 10]; d0.enabled = dist > 0;

				// the rest of code is to compensate left alignment to right
				float distNumberCompensation = 0;
				if (bonesPos.x < 0) // inversed (remember every sprite override causes recalculation...)
				{
					int digits = 0;
					if (d0.enabled) { digits = 4; } else if (d1.enabled) { digits = 3; } else if (d2.enabled) { digits = 2; } else if (d3.enabled) { digits = 1; }
					// Applies only on the left half of the canvas. Four digits shift by 12, three
					// by 0, two by -12 and one by -24.
					distNumberCompensation = 12f - 12f * (4 - digits);
				}

				d0.cachedTransform.localPosition = new Vector3(d0Pos.x + distNumberCompensation, d0Pos.y, 0f);
				d1.cachedTransform.localPosition = new Vector3(d1Pos.x + distNumberCompensation, d1Pos.y, 0f);
				d2.cachedTransform.localPosition = new Vector3(d2Pos.x + distNumberCompensation, d2Pos.y, 0f);
				d3.cachedTransform.localPosition = new Vector3(d3Pos.x + distNumberCompensation, d3Pos.y, 0f);
				dM.cachedTransform.localPosition = new Vector3(dMPos.x + distNumberCompensation, dMPos.y, 0f);
			}
		}

		// These checks run on every Set call, whether or not the indicator is shown.
		if(RecvAndroidMessage.trackname == "track1" && PlayerPrefs.GetInt("Tutorialisover")!=1)
		{
			NoviceTutorial(playerDistance);
		}
		if(RecvAndroidMessage.trackname == "track2" && PlayerPrefs.GetInt("ShowBikeclassisover")!=1 && PlayerPrefs.GetInt("buybike#5")!=1)
		{
			ShowBikeclass(playerDistance);
		}
	}

	void OnDrawGizmos()
	{
	}

	public void ShowBikeclass(int distances)
	{
		// The ShowBikeclassok flag is persisted, so the popup is scheduled at most once while the
		// player is within 80 units of the origin.
		if(distances<80 && PlayerPrefs.GetInt("ShowBikeclassok")!=1)
		{
			// Invoke finds the method by its name string, so renaming ShowBikeclass111 would stop
			// the popup without any compile error.
			Invoke("ShowBikeclass111",1.0f);
			PlayerPrefs.SetInt("ShowBikeclassok",1);
		}
	}

	public void ShowBikeclass111()
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
		BuyRocketsPopup popup = popupSystem.CreatePopup<BuyRocketsPopup>("Tutorial");

		popup.showbikeinit(Language.Get("showbikeclass"));

		popupSystem.Push(popup);
		// Setting this flag stops Set from calling ShowBikeclass again.
		PlayerPrefs.SetInt("ShowBikeclassisover",1);
		MonoSingleton<GameSystem>.instance.TutorialisPaused = true;
	}

	public void NoviceTutorial(int distances)
	{
		// There are three steps, each keyed to a distance band and guarded by its own persisted
		// flag. Between 246 and 249 units, the third step and the end flag can both be set in the
		// same call.
		if(distances<50 && PlayerPrefs.GetInt("Tutorial1ok")!=1)
		{
			Invoke("tutorial111",1.0f);
			// The left hint is enabled by tutorial111 at 1 s and hidden at 5 s, so it stays
			// visible for about 4 s.
			Invoke("leftclose",5.0f);
			PlayerPrefs.SetInt("Tutorial1ok",1);
		}
		if(distances>65 && distances<140 && PlayerPrefs.GetInt("Tutoria22ok")!=1)
		{
			PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
			BuyRocketsPopup popup = popupSystem.CreatePopup<BuyRocketsPopup>("Tutorial");

			popup.showbikeinit(Language.Get("Tutoria22"));
			popupSystem.Push(popup);
			rigth.SetActive(true);
			Invoke("rightclose",4.0f);
			PlayerPrefs.SetInt("Tutoria22ok",1);
			MonoSingleton<GameSystem>.instance.TutorialisPaused = true;
		}
		if(distances>165 && distances<250 && PlayerPrefs.GetInt("Tutoria33ok")!=1)
		{
			PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
			BuyRocketsPopup popup = popupSystem.CreatePopup<BuyRocketsPopup>("Tutorial");
			
			popup.showbikeinit(Language.Get("Tutoria33"));
			popupSystem.Push(popup);
			top.SetActive(true);
			Invoke("topclose",4.0f);
			PlayerPrefs.SetInt("Tutoria33ok",1);
			MonoSingleton<GameSystem>.instance.TutorialisPaused = true;
		}
		if(distances>245)
		{
			PlayerPrefs.SetInt("Tutorialisover",1);
		}
	}

	public void tutorial111()
	{
		PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
		BuyRocketsPopup popup = popupSystem.CreatePopup<BuyRocketsPopup>("Tutorial");
		
		popup.showbikeinit(Language.Get("Tutorial1"));
		popupSystem.Push(popup);
		left.SetActive(true);
		MonoSingleton<GameSystem>.instance.TutorialisPaused = true;
	}

	public void leftclose()
	{
		// Unity's overloaded null check also treats a destroyed object as null, so a delayed call
		// after destruction does nothing.
		if(left !=null)
			left.SetActive(false);
	}

	public void rightclose()
	{
		if(rigth !=null)
			rigth.SetActive(false);
	}

	public void topclose()
	{
		if(top !=null)
			top.SetActive(false);
	}
}
