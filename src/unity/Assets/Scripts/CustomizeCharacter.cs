/*
 * Builds and runs the character-customization menu. Init loads a bike pose, fills `categories`
 * with standard colors, pro colors and an empty plate-number entry, clones one category button per
 * entry, then hides the templates. Start runs Init if needed and starts a coroutine that creates
 * the preview bike a frame later. Picking a category swaps to a picker panel where SetupPickers
 * lays out pooled item buttons. Color and plate clicks write into the local profile's PlayerSkin,
 * reapply the skin to the preview bike and pose it again. `currentCategory` is non-null only while
 * a picker is open, and back uses it to decide whether to return to the category list or leave the
 * menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

public class CustomizeCharacter : Menu {
	/// <summary>
	/// Pose read from file in Init and applied again by SetupBike after every skin change.
	/// </summary>
	private BikePose bikePose;
	/// <summary>
	/// Created by CreateBike one frame after Start, so it is null until that coroutine has run.
	/// </summary>
	private MenuBike bike;
	

	[SerializeField] private MenuAnimation categoryPanel;
	[SerializeField] private MenuAnimation pickerPanel;
	[SerializeField] private MenuAnimation pickerPlatePanel;
	/// <summary>
	/// Played on every switch between the category panel and a picker panel.
	/// </summary>
	[SerializeField] private Animation blocker;
	/// <summary>
	/// Templates are cloned while still active and then deactivated at the end of Init.
	/// </summary>
	[SerializeField] private GameObject categoryButtonTemplate;
	[SerializeField] private GameObject colorPackButtonTemplate;
	[SerializeField] private GameObject colorItemButtonTemplate;
	[SerializeField] private GameObject itemButtonTemplate;

	[SerializeField] private GameObject colorCategoryLabels;
	[SerializeField] private CustomizeCharacterPlateNumber platePicker;

	[SerializeField] private GameObject bikeNode;

	/// <summary>
	/// Chooses which icon a category button shows; None also centers the label, since no icon takes
	/// up space.
	/// </summary>
	public enum ButtonIcon {
		None,
		Pro,
		Number,
	}

	/// <summary>
	/// One entry in the category list; only the two color categories fill `items`, and the
	/// plate-number entry has none.
	/// </summary>
	public class Category {
		public class Item {
			public string name;
			public string purchaseKey;
		}

		public class ColorItem : Item {
			public Color32 color;
			/// <summary>
			/// Stays black when an object initializer does not set it.
			/// </summary>
			public Color32 secondaryColor = Color.black;

			public ColorItem() {
			}

			public ColorItem(string name, Color32 color, Color32 secondaryColor, string purchaseKey) {
				this.name = name;
				this.color = color;
				this.secondaryColor = secondaryColor;
				this.purchaseKey = purchaseKey;
			}
		}

		public class ColorPack : Item {
			public List<Color> colors = new List<Color>();
		}

		public string id;
		public string name;
		public bool unlocked;
		public GameObject objectToActivate;
		public List<Item> items = new List<Item>();
		public ButtonIcon icon;

		public Category(string id, string name, GameObject objectToActivate, ButtonIcon icon = ButtonIcon.None) {
			this.id = id;
			this.name = name;
			this.objectToActivate = objectToActivate;
			this.icon = icon;
		}
	}
	
	/// <summary>
	/// A category's position in this list is the argument stored on its button and the index
	/// OpenCategory(int) receives, so the order set in Init matters.
	/// </summary>
	public List<Category> categories = new List<Category>();
	
	/// <summary>
	/// Pool of picker buttons reused across categories; entries beyond the open category's item
	/// count are hidden, not destroyed.
	/// </summary>
	private List<GameObject> currentItemButtons = new List<GameObject>();
	private MenuAnimation currentPanel;
	private Category numberPlateCategory;
	private Category currentCategory;
	private MenuAnimation backButtonTipAnimation;
	private MenuAnimation backButtonAssAnimation;

	/// <summary>
	/// Lets Start skip Init when it was already called from outside; Init does not check it, so
	/// calling it twice would append the categories again.
	/// </summary>
	private bool initialized;

	public void Init() {
		string path = Path.Combine(Paths.AppContentDataPath, "Menus/PitsBikePose.data");
		
		bikePose = new BikePose();
		bikePose.ReadFromFile(path);

		bikePose.CenterBikeAt(0.0f, 0.0f);

		PublicProfile profile = PublicProfile.GetMe();
		PlayerSkin skin = profile.playerSkin;

		storedPlateText = skin.plateText;
		
		GameObject backAnimationObject;
		// The back-button animations are looked up by a path built from this object's name; if
		// either is missing, both back-button animation methods return early.
		backAnimationObject = GameObject.Find(name + "/Back/Button/Tip Animation");

		if (backAnimationObject != null) {
			backButtonTipAnimation = backAnimationObject.GetComponent<MenuAnimation>();
		}
		
		backAnimationObject = GameObject.Find(name + "/Back/Button/Ass Animation");
		
		if (backAnimationObject != null) {
			backButtonAssAnimation = backAnimationObject.GetComponent<MenuAnimation>();
		}

		{
			// Ten color items with no name or purchaseKey; each pairs a primary color with the
			// default secondary bike color.
			Category category = new Category("standard colors", "标准颜色", colorCategoryLabels);

			// The first item repeats the default bike colors, so the player can go back to them.
			category.items.Add(new Category.ColorItem {
				color = BikeSkin.defaultPrimaryColor,
				secondaryColor = BikeSkin.defaultSecondaryBikeColor,
			});
			
			category.items.Add(new Category.ColorItem {
				color = new Color32(95, 205, 129, 255),
				secondaryColor = BikeSkin.defaultSecondaryBikeColor,
			});
			
			category.items.Add(new Category.ColorItem {
				color = new Color32(0, 216, 255, 255),
				secondaryColor = BikeSkin.defaultSecondaryBikeColor,
			});
			
			category.items.Add(new Category.ColorItem {
				color = new Color32(144, 50, 8, 255),
				secondaryColor = BikeSkin.defaultSecondaryBikeColor,
			});
			
			category.items.Add(new Category.ColorItem {
				color = new Color32(100, 0, 157, 255),
				secondaryColor = BikeSkin.defaultSecondaryBikeColor,
			});
			
			category.items.Add(new Category.ColorItem {
				color = new Color32(74, 95, 117, 255),
				secondaryColor = BikeSkin.defaultSecondaryBikeColor,
			});
			
			category.items.Add(new Category.ColorItem {
				color = new Color32(201, 96, 109, 255),
				secondaryColor = BikeSkin.defaultSecondaryBikeColor,
			});
			
			category.items.Add(new Category.ColorItem {
				color = new Color32(131, 121, 67, 255),
				secondaryColor = BikeSkin.defaultSecondaryBikeColor,
			});
			
			category.items.Add(new Category.ColorItem {
				color = new Color32(255, 144, 83, 255),
				secondaryColor = BikeSkin.defaultSecondaryBikeColor,
			});

			category.items.Add(new Category.ColorItem {
				color = new Color32((105), (115), (174), 255),
				secondaryColor = BikeSkin.defaultSecondaryBikeColor,
			});

			categories.Add(category);
		}

		{
			// The same string is used as every item's name and, lowercased ("pro colors"), as both
			// the category id and each item's purchaseKey.
			string division = "Pro Colors";
			string proUnlocked = division.ToLower();
			
			
			Category category = new Category(proUnlocked, "专业颜色", colorCategoryLabels, ButtonIcon.Pro);

			// One secondary color shared by all ten pro items.
			Color32 primaryMat = ColorUtil.HexToColor("505050");
			
			category.items.Add(new Category.ColorItem(division, new Color32(255, 0, 0, 255), primaryMat, proUnlocked));
			category.items.Add(new Category.ColorItem(division, new Color32(0, 63, 224, 255), primaryMat, proUnlocked));
			category.items.Add(new Category.ColorItem(division, new Color32(255, 102, 0, 255), primaryMat, proUnlocked));
			category.items.Add(new Category.ColorItem(division, new Color32(39, 166, 0, 255), primaryMat, proUnlocked));
			category.items.Add(new Category.ColorItem(division, new Color32(0, 0, 0, 255), primaryMat, proUnlocked));
			category.items.Add(new Category.ColorItem(division, new Color32(217, 217, 217, 255), primaryMat, proUnlocked));
			category.items.Add(new Category.ColorItem(division, new Color32(255, 57, 239, 255), primaryMat, proUnlocked));
			category.items.Add(new Category.ColorItem(division, new Color32(127, 204, 207, 255), primaryMat, proUnlocked));
			category.items.Add(new Category.ColorItem(division, new Color32(66, 99, 13, 255), primaryMat, proUnlocked));
			category.items.Add(new Category.ColorItem(division, new Color32(185, 135, 82, 255), primaryMat, proUnlocked));

			categories.Add(category);
		}

		{
			// Added third, so it sits at index 2, which OpenCategory maps to the plate panel; with
			// no items, SetupPickers only hides pooled buttons.
			numberPlateCategory = new Category("bike numbers", " 车牌号", colorCategoryLabels,
				ButtonIcon.Number);
			
			categories.Add(numberPlateCategory);
		}
		
		
		// Clones are made while the templates are still active, so they stay visible after the
		// templates are hidden below.
		InstantiateCategories();

		// let's get rid of the templates once and for all
		categoryButtonTemplate.SetActive(false);
		itemButtonTemplate.SetActive(false);
		colorPackButtonTemplate.SetActive(false);
		colorItemButtonTemplate.SetActive(false);
		
		// The menu starts on the category list with both picker panels hidden.
		categoryPanel.gameObject.SetActive(true);
		pickerPanel.gameObject.SetActive(false);

		pickerPlatePanel.gameObject.SetActive(false);
		
		initialized = true;
	}

	/// <summary>
	/// Stacks one clone per category 150 units apart below the template, so category 2 sits 300
	/// below it. The index is stored as the button's first argument for OnClickCategoryButton.
	/// </summary>
	private void InstantiateCategories() {
		for (int i = 0; i < categories.Count; i++) {
			GameObject button = GameObject.Instantiate(categoryButtonTemplate) as GameObject;
			button.name = categories[i].name;
			
			Vector3 position = categoryButtonTemplate.transform.localPosition;
			position.y -= 150 * i;
			button.transform.localPosition = position;
			
			GameObjectTools.AddChild(categoryButtonTemplate.transform.parent, button.transform);
			
			UILabel label = button.GetComponentInChildren<UILabel>();

			if (label != null) {
				label.text = categories[i].name;

				if (categories[i].icon == ButtonIcon.None) {
					label.pivot = UIWidget.Pivot.Center;
					label.transform.localPosition = Vector3.zero;
				}
			}

			CustomizeCategoryButton cc = button.GetComponent<CustomizeCategoryButton>();
			if(cc != null)
			{
			
				GameObject iconProColor = cc.iconProColors;
				GameObject iconBikeNumber = cc.iconBikeNumbers;
				
				if(iconProColor != null)
				{
					iconProColor.SetActive(categories[i].icon == ButtonIcon.Pro);
				}
				if(iconBikeNumber != null)
				{
					iconBikeNumber.SetActive(categories[i].icon == ButtonIcon.Number);
				}
				
			}

			MenuButton menuButton = button.GetComponentInChildren<MenuButton>();
			// Read back as arguments[0] and parsed in OnClickCategoryButton.
			menuButton.arguments.Add(i.ToString());
		}
	}

	protected override void Start ()
	{
		base.Start();

		if (!initialized) {
			Init();
		}
		
		// Bike creation is deferred to a coroutine rather than done inline in Start.
		StartCoroutine(this.CreateBike());

		UIPanel panel = GetComponent<UIPanel>();

		panel.Refresh();
	}
	
	public override void OnEnter() { }
	
	/// <summary>
	/// Waits for the end of the frame, builds the bike from the profile's current bike skin and
	/// parents it under bikeNode. After another frame it unloads unused assets and runs a garbage
	/// collection.
	/// </summary>
	private IEnumerator CreateBike() 
	{
		yield return new WaitForEndOfFrame();
		
		bike = MenuBike.Create(PublicProfile.GetMe().playerSkin.bikeSkin, true, false, 75f);
		
		GameObjectTools.AddChild(bikeNode.transform, bike.transform);

		SetupBike();
		
		yield return new WaitForEndOfFrame();
	
		Resources.UnloadUnusedAssets();
		System.GC.Collect();		
	}
	
	private void SetupBike()
	{
		bike.SetPose(bikePose);
		
		bike.transform.localPosition = new Vector3(0, 0, 0);
	}
	
	/// <summary>
	/// Walks every BikePart value and writes primary to color slot 0 and secondary to slot 1, only
	/// for rider parts when `rider` is true and only for bike parts otherwise. It neither saves nor
	/// refreshes the model; callers do both.
	/// </summary>
	private void UseColor(Color primary, Color secondary, bool rider)
	{
		PublicProfile profile = PublicProfile.GetMe();
		PlayerSkin skin = profile.playerSkin;

		foreach (BikePart part in Enum.GetValues(typeof(BikePart)))
		{
			if (rider == BikeSkin.IsRiderPart(part))
			{
				skin.SetColor(part, primary, 0);
				skin.SetColor(part, secondary, 1);
			}				
		}
	}

	/// <summary>
	/// For item i, reuses pooled button i when it has a CustomizeCharacterColorItem component,
	/// otherwise destroys it and clones the template. ColorPack items always get a fresh clone.
	/// Each button is placed 80 units per index below its template, so item 3 lands 240 below.
	/// </summary>
	private void SetupPickers() {
		for (int i = 0; i < currentCategory.items.Count; i++) {
			Category.Item item = currentCategory.items[i];

			GameObject go = null;
			
			if (i < currentItemButtons.Count) {
				go = currentItemButtons[i];
			}
			
			Vector3 centre = Vector3.zero;
			
			if (item is Category.ColorPack) {
				go = GameObject.Instantiate(colorPackButtonTemplate) as GameObject;
				centre = colorPackButtonTemplate.transform.localPosition;
				
				Category.ColorPack colorPack = item as Category.ColorPack;
				MenuButton menuButton = go.GetComponent<MenuButton>();
				
				menuButton.SetArgument(0, colorPack.colors[0].r.ToString());
				menuButton.SetArgument(1, colorPack.colors[0].g.ToString());
				menuButton.SetArgument(2, colorPack.colors[0].b.ToString());
				
				CustomizeCharacterColorPack button = go.GetComponent<CustomizeCharacterColorPack>();
				button.Init(colorPack);
			} else if (item is Category.ColorItem) {
				CustomizeCharacterColorItem button = null;

				// The assignment inside the condition fetches the component from a reused button;
				// a missing button or component leads to a fresh clone.
				if (go == null || (button = go.GetComponent<CustomizeCharacterColorItem>()) == null) {
					if (go != null) {
						GameObject.Destroy(go);
					}
				
					go = GameObject.Instantiate(colorItemButtonTemplate) as GameObject;
					button = go.GetComponent<CustomizeCharacterColorItem>();
				}
				
				centre = colorItemButtonTemplate.transform.localPosition;
			
				Category.ColorItem colorItem = item as Category.ColorItem;
			
				button.Init(colorItem);

			}
			
			if (go != null) {
				// Needed because pooled buttons may have been hidden by a category with fewer
				// items.
				go.SetActive(true);
				
				int count = 1;
				// With count at 1, i / count is just i, so the buttons form a single column.
				centre.y -= 80 * (i / count);
				
				go.transform.localPosition = centre;
				
				GameObjectTools.AddChild(itemButtonTemplate.transform.parent, go.transform);
			
				// Keeps a reused button from entering the pool twice.
				if (!currentItemButtons.Contains(go)) {
					currentItemButtons.Add(go);
				}
			}
		}
		
		// Hides every leftover pooled button; for the plate category, with zero items, that is all
		// of them.
		for (int i = currentCategory.items.Count; i < currentItemButtons.Count; i++) {
			GameObject go = currentItemButtons[i];
			go.SetActive(false);
		}
	}
	
	private void OnClickCategoryButton(MenuButton.ClickEvent e) {
		int index;

		if (Int32.TryParse(e.arguments[0], out index)) {
			OpenCategory(index, true);
		} else {
			Debug.LogError("could not parse index: " + e.arguments[0]);
		}
	}

	/// <summary>
	/// Finds the first category whose id matches and opens it; returns false when none matches,
	/// leaving the menu unchanged.
	/// </summary>
	public bool OpenCategory(string categoryId, bool animate) {
		for (int i = 0; i < categories.Count; i++) {
			Category category = categories[i];

			if (category.id != categoryId) {
				continue;
			}
			
			OpenCategory(i, animate);
			return true;
		}

		return false;
	}
	
	/// <summary>
	/// Index 2 opens the plate panel and every other index opens the color picker. When animated,
	/// the picker pushes in while the category list pushes out; otherwise both are toggled
	/// directly.
	/// </summary>
	private void OpenCategory(int index, bool animate) {
		float duration = 0;
		
		Category category = categories[index];

		if (index == 2) {
			currentPanel = pickerPlatePanel;
		} else if (index == 1) {
			currentPanel = pickerPanel;
		} else {
			currentPanel = pickerPanel;
		}
		
		if (animate) {
			currentPanel.Play(MenuAnimation.Direction.PushIn, 0, out duration);
			categoryPanel.Play(MenuAnimation.Direction.PushOut, 0, out duration);
			blocker.Play();
		} else {
			currentPanel.gameObject.SetActive(true);
			categoryPanel.gameObject.SetActive(false);
		}
				
		// The previous category's object is turned off before the new one is turned on. All three
		// categories share colorCategoryLabels, so it ends up active.
		if ((currentCategory != null) && (currentCategory.objectToActivate != null)) {
			currentCategory.objectToActivate.SetActive(false);
		}
		
		currentCategory = categories[index];
		
		if (currentCategory.objectToActivate != null) {
			currentCategory.objectToActivate.SetActive(true);
		}
		
		SetupPickers();
		
		if (animate) {
			AnimateBackButtonOutThenIn();
		}
	}
	
	/// <summary>
	/// Applies the clicked color to bike parts only when the PlayerPrefs flag equals 1; otherwise
	/// shows the locked alert.
	/// </summary>
	private void OnClickEquipColorBike(MenuButton.ClickEvent e) {
		if (PlayerPrefs.GetInt("getsuccess_ProColour") == 1) {
			ClickColor(e, false);
		} else {
			Alert.Show(Language.Get("UNLOCKEDDIVISION_LOCKED"), Alert.Type.Ok);
		}
	}

	private void OnClickEquipColorRider(MenuButton.ClickEvent e) {

		

		if (PlayerPrefs.GetInt("getsuccess_ProColour") == 1) {
			ClickColor(e, true);
		} else {
			Alert.Show(Language.Get("UNLOCKEDDIVISION_LOCKED"), Alert.Type.Ok);
		}
	}

	/// <summary>
	/// Arguments 0 to 3 are the primary hex, secondary hex, purchase key and pack name set by
	/// CustomizeCharacterColorItemButton.Init. For rider parts the secondary color is replaced with
	/// a fixed light gray. The skin is then written, applied to the bike, saved and the bike posed
	/// again.
	/// </summary>
	private void ClickColor(MenuButton.ClickEvent e, bool rider) {

		Color32 primary = ColorUtil.HexToColor(e.arguments[0]);
		Color32 secondary = ColorUtil.HexToColor(e.arguments[1]);
		string purchaseId = e.arguments[2];
		
		string packName = e.arguments[3];

		if (rider == true) {
			secondary = new Color32(186, 186, 186, 255);
		}
		PublicProfile profile = PublicProfile.GetMe();

		UseColor(primary, secondary, rider);
		
		// The pose is applied again after the skin refresh.
		bike.SetSkin(profile.playerSkin.bikeSkin, false);
		profile.UpdateModificationDateAndSave();
		
		SetupBike();

		GameAchievements.CustomizeChangedBikeColor();

		Dictionary<string, string> eventData = new Dictionary<string, string>();

		eventData["bike.customized"] = "true";
	}

	/// <summary>
	/// Looks up the item by index in the open category and ignores entries that are not ColorItems.
	/// It applies the item's color with a black secondary to bike parts only.
	/// </summary>
	private void OnClickColorAdjustItem(MenuButton.ClickEvent e) {
		int index;
		
		if (Int32.TryParse(e.arguments[0], out index)) {
			Category.ColorItem item = currentCategory.items[index] as Category.ColorItem;
			if (item != null) {
				PublicProfile profile = PublicProfile.GetMe();
				UseColor(item.color, Color.black, false);
				bike.SetSkin(profile.playerSkin.bikeSkin, false);

				profile.UpdateModificationDateAndSave();
				
				SetupBike();
			}
		} else {
			Debug.LogError("could not parse index: " + e.arguments[0]);
		}
	}

	private string storedPlateText; // the number of the stored plate

	/// <summary>
	/// When the PlayerPrefs flag equals 1, copies the input text into plateText and releases the
	/// old plate's render if the text changed. The profile is saved only when the purchase check
	/// passes; SetSkin and SetupBike run either way. Otherwise it shows the locked alert.
	/// </summary>
	public void OnSubmitPlate() {
		
		if (PlayerPrefs.GetInt("getsuccess_CarNumber") == 1) {
			PublicProfile profile = PublicProfile.GetMe();
			PlayerSkin skin = profile.playerSkin;

			string oldPlate = skin.plateText;
			skin.plateText = platePicker.input.value;

			if (oldPlate != skin.plateText) {
				// Released with the current bike's plate scale, after plateText already holds the
				// new text.
				PlateRenderManager.instance.ReleasePlate(oldPlate, bike.bikeNode.plateScale);
			}

			if (Purchases.instance.IsCustomizeItemPurchased(PurchaseId.GetCustomizeItemKey(
					"com.drasania.madskillsmotocross2.custom.bikenumbers"))) {
				profile.UpdateModificationDateAndSave();
			}
			
			bike.SetSkin(skin.bikeSkin, false);

			SetupBike();
		} else {
			Alert.Show(Language.Get("UNLOCKEDDIVISION_LOCKED"), Alert.Type.Ok);
		}
		
		
	}

	/// <summary>
	/// Pops the tip in first and the other part 0.01 s later; it needs both animations.
	/// </summary>
	private void AnimateBackButtonIn() {
		if ((backButtonAssAnimation == null) || (backButtonTipAnimation == null)) {
			return;
		}
		
		float duration = 0.0f;
	
		backButtonTipAnimation.Play(MenuAnimation.Direction.PopIn, 0.0f, out duration);
		backButtonAssAnimation.Play(MenuAnimation.Direction.PopIn, 0.01f, out duration);
	}
	
	private void AnimateBackButtonOutThenIn() {
		if ((backButtonAssAnimation == null) || (backButtonTipAnimation == null)) {
			return;
		}
		
		float duration = 0.0f;
		
		backButtonTipAnimation.Play(MenuAnimation.Direction.PopOut, 0.0f, out duration);
		backButtonAssAnimation.Play(MenuAnimation.Direction.PopOut, 0.01f, out duration);	
		
		// Invoke calls the method by name, so this string must match AnimateBackButtonIn.
		Invoke("AnimateBackButtonIn", 0.5f);
	}
	
	/// <summary>
	/// Routes DoBack through the same branching as the on-screen back button.
	/// </summary>
	protected override void DoBack() {
		OnClickBack();
	}
	
	#region override
	/// <summary>
	/// With a category open, back returns to the category list; otherwise the base class handles
	/// it.
	/// </summary>
	protected override void OnClickBack() {
		Debug.Log(" back_____________________-");
		if (currentCategory != null) {
			OnClickPickerBackButton();
			
			AnimateBackButtonOutThenIn();
		} else {
			base.OnClickBack();
		}
	}
	#endregion

	/// <summary>
	/// Falls back to pickerPanel if no category was opened yet. It pops the picker out and the
	/// category list in, and turns menu input off until the pop-out finishes. If Play returns null,
	/// input is left alone and the panel is not deactivated here.
	/// </summary>
	private void OnClickPickerBackButton() {

		float duration = 0f;

		if(currentPanel == null)
		{
			currentPanel = pickerPanel;
		}
		ActiveAnimation animation = currentPanel.Play(MenuAnimation.Direction.PopOut, 0.0f, out duration);
		blocker.Play();
		categoryPanel.Play(MenuAnimation.Direction.PopIn, 0.0f, out duration);

		if(animation != null)
		{MenuSystem.instance.inputEnabled = false;
			animation.onFinished.Add(
			new EventDelegate(
				() => 
				{
					// Reads currentPanel when the animation finishes, not when the callback is
					// added.
					currentPanel.gameObject.SetActive(false);
					MenuSystem.instance.inputEnabled = true;
				}
			)
		);}
		// Cleared at once, so back treats the menu as being on the category list even while the
		// animation still runs.
		currentCategory = null;
	}
	
}
