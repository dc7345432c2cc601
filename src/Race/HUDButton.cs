/*
 * Turns a HUD button's press and release into flags on the InputController passed in, choosing the
 * flag from the button's serialized type. A press sets the flag or lean direction and a release
 * clears it, so a held button stays active for as long as it is held. Some types also pause the
 * game and start a rocket purchase through RecvAndroidMessage. When no GameSystem instance exists,
 * presses are only logged.
 */
using System;
using UnityEngine;

public class HUDButton : MonoBehaviour
{
	[Serializable]
	public enum Type
	{
		Accelerate = 'A',
		Idle = 'I',
		Brake = 'B',
		LeanLeft = 'L',
		LeanRight = 'R',
		Pause = 'P',
		Restart = 'E',
		Rocket = 'T',
		Go = 'O',
		Share = 'S',
		userocket = 'C',
		RMBRockets1RMB = 'D',
		RMBRockets10RMB = 'F',
		RMBRockets19RMB = 'G'
	}

	[SerializeField]
	public Type type;

	public void OnButtonPress(bool pressed, Controls.InputController touchController)
	{
		Debug.Log(" onclick ____________________ pause=" + pressed);
		if (!MonoSingleton<GameSystem>.hasInstance)
		{
			Debug.Log(System.Enum.GetName(typeof(Type), type) + ": " + pressed);
			return;
		}
		if (pressed)
		{
			switch (type)
			{
				case Type.Accelerate:
					{
						touchController.throttle = true;
						break;
					}
				case Type.Idle:
					{
						touchController.idle = true;
						break;
					}
				case Type.Rocket:
					{
						// With rockets left the press fires the powerup; with none it pauses and
						// starts a purchase with "Buy_10" instead.
						if (MonoSingleton<LogicSystem>.instance.availableRockets > 0)
						{
							touchController.powerup = true;
						}
						else
						{
							touchController.pause = true;
							RecvAndroidMessage.BuyRocket("Buy_10");
						}
						break;
					}
				case Type.Brake:
					{
						touchController.brake = true;
						break;
					}
				case Type.Pause:
					{
						touchController.pause = true;
						break;
					}
				case Type.LeanLeft:
					{
						touchController.lean.x = -1f;
						break;
					}
				case Type.LeanRight:
					{
						touchController.lean.x = 1f;
						break;
					}
				case Type.Restart:
					{
						touchController.restart = true;
						break;
					}
				case Type.Go:
					{
						touchController.go = true;
						break;
					}
				case Type.Share:
					{
						touchController.share = true;
						break;
					}
				case Type.userocket:
					{
						touchController.throttle = true;
						// Sets a static flag on RecvAndroidMessage that the release below does not
						// clear.
						RecvAndroidMessage.canuserockets = true;
						break;
					}
				case Type.RMBRockets1RMB:
					{
						touchController.pause = true;
						RecvAndroidMessage.BuyRocket("Buy_1");
						break;
					}
				case Type.RMBRockets10RMB:
					{
						touchController.pause = true;
						RecvAndroidMessage.BuyRocket("Buy_10");
						break;
					}
				case Type.RMBRockets19RMB:
					{
						touchController.pause = true;
						RecvAndroidMessage.BuyRocket("Buy_19");
						break;
					}
			}
			return;
		}
		// Release path. Restart and the three purchase types have no case here, so their flags
		// stay set; releasing Pause changes nothing either.
		switch (type)
		{
			case Type.Accelerate:
				{
					touchController.throttle = false;
					break;
				}
			case Type.Idle:
				{
					touchController.idle = false;
					break;
				}
			case Type.Rocket:
				{
					touchController.powerup = false;
					break;
				}
			case Type.Brake:
				{
					touchController.brake = false;
					break;
				}
			case Type.Pause:
				{
					break;
				}
			case Type.LeanLeft:
			case Type.LeanRight:
				{
					// Lean is cleared only if it still points this button's way: pressing right
					// and then releasing left keeps lean.x at 1.
					if ((type == Type.LeanLeft && touchController.lean.x < 0f) || (type == Type.LeanRight && touchController.lean.x > 0f))
					{
						touchController.lean.x = 0f;
					}
					break;
				}
			case Type.Go:
				{
					touchController.go = false;
					break;
				}
			case Type.Share:
				{
					touchController.share = false;
					break;
				}
			case Type.userocket:
				{
					touchController.throttle = false;
					break;
				}
		}
	}

	/// <summary>
	/// Sets pause without the GameSystem check that OnButtonPress makes.
	/// </summary>
	public void OnbuttonPause(Controls.InputController touchController)
	{
		touchController.pause = true;
	}
}
