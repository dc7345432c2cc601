/*
 * Adds a black drop shadow behind an NGUI label. Start builds a child label shifted by offset, and
 * UpdateShadow copies size, layout and text from the source label. With checkForChange set, Update
 * repeats the copy whenever the text changes.
 */
using UnityEngine;

public class AddLabelShadow : MonoBehaviour
{
	public Font shadowFont;

	public Vector3 offset = new Vector3(2.5f, -2.5f, 0f);
	public bool checkForChange;
	
	private string currentText;
	
	private UILabel uiLabel;
	private UILabel shadowLabel;
	
	void Start ()
	{
		uiLabel = gameObject.GetComponent<UILabel>();
		if(!shadowLabel)
			CreateShadow();
			
		UpdateShadow();
	}
	
	void Update ()
	{
		if(checkForChange && currentText != uiLabel.text)
			UpdateShadow();
	}
	
	void CreateShadow ()
	{
		GameObject go = new GameObject();
		shadowLabel = go.AddComponent<UILabel>();
		shadowLabel.trueTypeFont = shadowFont;
		shadowLabel.name = uiLabel.name + "_Shadow";
		shadowLabel.gameObject.layer = uiLabel.gameObject.layer;
		shadowLabel.rawPivot = uiLabel.rawPivot;
		
		shadowLabel.transform.parent = gameObject.transform;
		shadowLabel.transform.localScale = Vector3.one;
		shadowLabel.transform.localPosition = Vector3.zero;
		shadowLabel.transform.localRotation = Quaternion.identity;
		
		shadowLabel.transform.localPosition += offset;
	}
	
	void UpdateShadow () 
	{
		if(uiLabel && shadowLabel)
		{
			shadowLabel.fontSize = uiLabel.fontSize;
			shadowLabel.alignment = uiLabel.alignment;
			shadowLabel.maxLineCount = uiLabel.maxLineCount;
			shadowLabel.height = uiLabel.height;
			shadowLabel.width = uiLabel.width;
			shadowLabel.text = uiLabel.text;
			shadowLabel.pivot = uiLabel.pivot;
			// One depth lower, so the shadow draws beneath the source label.
			shadowLabel.depth = uiLabel.depth-1;
			shadowLabel.color = Color.black;
		}
		else
		{
			Debug.Log("AddLabelShadow couldn't find UILabels: " + gameObject.name);
		}
		
		// Recorded even when the copy failed, so Update retries only after the text changes again.
		currentText = uiLabel.text;
	}
}
