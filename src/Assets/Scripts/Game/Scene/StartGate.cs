/*
 * Spawns one gate per bike under this transform and raises the whole gate by the start-line
 * height. It swings the gate from 65 to 90 degrees about z when opened.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Controls the opening of the track door
/// </summary>
public class StartGate : MonoBehaviour
{
	public GameObject gatePrefab;
	private bool opened;
	float angle = 65;
	
	public void Setup(Track track, List<Bike> bikes) {
		
		//Clear previous
		for (int i = 0; i < transform.childCount; i++) {
			GameObject.Destroy(transform.GetChild(i).gameObject);
		}
		
		for (int i = 0; i < bikes.Count; i++) {
			// Each gate takes only its bike's local z and keeps x and y at zero in this transform.
			var posVector = new Vector3(0, 0, bikes[i].transform.localPosition.z);
			var rotVector =Quaternion.Euler(90,90,0);
			
			var spawndGate = Instantiate(gatePrefab) as GameObject;
			
			spawndGate.name = gatePrefab.name;
			spawndGate.transform.parent = transform;
			spawndGate.transform.localPosition = posVector;
			spawndGate.transform.localRotation = rotVector;
		}
		// Set start gate at correct height and tilt
		var newPosition = transform.localPosition;
		newPosition.y += track.GetHeightAtStartLine();
		transform.localPosition = newPosition;		
	}
	
	public void Reset()
	{
		transform.rotation = Quaternion.Euler(new Vector3(0.0f, 0.0f, angle));
		opened = false;
	}
	
	public void Open()
	{
		// The opened flag makes the sound and HUD RaceStarted fire once; only Reset clears it.
		if (!opened)
		{
			transform.rotation = Quaternion.Euler(new Vector3(0.0f, 0.0f, 90.0f));
			MonoSingleton<GameSoundManager>.instance.PlayOpenStartGate();
			
			MonoSingleton<GameSystem>.instance.hud.RaceStarted();
			
			opened = true;
		}
	}
}
