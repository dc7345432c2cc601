using UnityEngine;

/* A bike (with or without its rider) standing in a menu, posed by a BikePose and scaled to the menu.
 * A locked bike is drawn as a silhouette; animateWheelsByTransform keeps its wheels turning.
 */
public class MenuBike : MonoBehaviour
{
	private const float wheelTurnsPerSecond = 0.5f;

	public BikeSkin skin;
	public bool animateWheelsByTransform;

	public ReplayBikeNode bikeNode { get; private set; }

	private bool withRider;
	private bool locked;
	private BikePose pose;

	public static MenuBike Create(BikeSkin skin, bool withRider, bool locked, float scale)
	{
		MenuBike bike = new GameObject("MenuBike").AddComponent<MenuBike>();
		bike.skin = skin;
		bike.withRider = withRider;
		bike.locked = locked;
		bike.transform.localScale = Vector3.one * scale;
		bike.ResetBikeNode();
		return bike;
	}

	// Builds the bike's sprites again from skin.
	public void ResetBikeNode()
	{
		if (bikeNode == null)
			bikeNode = new ReplayBikeNode(transform, skin, withRider);
		else
			bikeNode.LoadSkin(skin, withRider);
		if (locked)
			bikeNode.spriteMaterial.shader = Shader.Find("Unlit/Silhouette");
		if (pose != null)
			SetPose(pose);
	}

	public void SetSkin(BikeSkin skin, bool locked)
	{
		this.skin = skin;
		this.locked = locked;
		ResetBikeNode();
	}

	public void SetPose(BikePose pose)
	{
		this.pose = pose;
		bikeNode.UpdateGraphics(pose.frame);
	}

	// Draws the bike just over the given widget.
	public void SetRenderOrderTarget(UIWidget target)
	{
		Material material = target != null ? target.material : null;
		bikeNode.SetRenderQueue(material != null ? material.renderQueue + 1 : (int)GameRenderQueue.MenuBike);
	}

	void Update()
	{
		if (animateWheelsByTransform && pose != null)
		{
			float turn = Time.deltaTime * wheelTurnsPerSecond * 2f * Mathf.PI;
			bikeNode.rearWheelAngle = Mathf.Repeat(bikeNode.rearWheelAngle - turn, 2f * Mathf.PI);
			bikeNode.frontWheelAngle = Mathf.Repeat(bikeNode.frontWheelAngle - turn, 2f * Mathf.PI);
			bikeNode.UpdateGraphics(pose.frame);
		}
		bikeNode.Update();
	}

	void OnDestroy()
	{
		if (bikeNode != null)
			bikeNode.OnDestroy();
	}
}
