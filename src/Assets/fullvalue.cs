/*
 * Points a gauge needle and fills labels from the stored stamina value and a countdown kept in
 * RecvAndroidMessage, refreshed every frame.
 */
using UnityEngine;

public class fullvalue : MonoBehaviour  
{
   public Transform arrowPivot;
   public UILabel tili;
    public UILabel timel;
   public Vector2 arrowClamp = new Vector2(55, -55);
    // Use this for initialization
    void Start () {
       
    }
	
	// Update is called once per frame
	void Update () {
        // Lerp clamps its factor, so 0 stamina gives 55 degrees, 10 gives 0, and 20 or more gives
        // -55.
        float arrowAngle = Mathf.Lerp(arrowClamp.x, arrowClamp.y, PlayerPrefs.GetInt("TiLiNeed")/ 20f);
        if (arrowPivot != null)
        {
            arrowPivot.localEulerAngles = new Vector3(0f, 0f, arrowAngle);
        }
        if (tili !=null)
        {
            tili.text = PlayerPrefs.GetInt("TiLiNeed").ToString() + "体力";
        }
        if(timel!=null)
        {
            timel.text="0"+(2-RecvAndroidMessage.fullminentecs)+":"+(60-RecvAndroidMessage.fullseconds);
        }
	}
}
