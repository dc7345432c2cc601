/*
 * At start, mutes race sounds, sets mountain ambience, then resets game sounds.
 */
using UnityEngine;

class MenuAudioSetup : MonoBehaviour
{
	void Start()
	{
		GameSoundManager.instance.muteRaceSounds = true;

		GameSoundManager.instance.SetupAmbientSound("mountain");
		GameSoundManager.instance.ResetSounds();
	}
}
