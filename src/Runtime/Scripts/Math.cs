/*
 * Small 2D helpers: turning a direction into a rotation about the z axis, rotating a vector by
 * radians, and smoothstep easing curves.
 */
using System;
using UnityEngine;

namespace Drasania {
	public class Math
	{
		public static Quaternion ToRotation(Vector2 direction) {
			float angle = Mathf.Atan2(direction.y, direction.x);
			// Half-angle form of a rotation about z: direction (0, 1) gives angle π/2 and a 90°
			// turn.
			var rotation = new Quaternion(0, 0, Mathf.Sin(angle / 2), Mathf.Cos(angle / 2));
			return rotation;
		}

		public static Vector2 Rotate(Vector2 v, float angle) {
			float cosa = Mathf.Cos(angle);
			float sina = Mathf.Sin(angle);
			return new Vector2(cosa * v.x - sina * v.y, sina * v.x + cosa * v.y);
		}

		public static float Smoothstep(float t) {
			return t * t * (3 - 2 * t);
		}

		/// <summary>
		/// Rises from 0 to 1 over t in [0, 0.5] and mirrors back down to 0 by t = 1.
		/// </summary>
		public static float SmoothInOut(float t) {
			if (t < 0.5) {
				t *= 2;
				return t * t * (3 - 2 * t);
			} else {
				t = 2 * (1-t);
				return t * t * (3 - 2 * t);
			}
		}
		
		/// <summary>
		/// Spreads count items around zero: index 0 of 3 with spacing 2 gives -2, then 0 and 2.
		/// </summary>
		public static float CenteredList(int index, int count, float spacing) {
			return spacing * (index - (count - 1)/2.0f);
		}
	}	
}
