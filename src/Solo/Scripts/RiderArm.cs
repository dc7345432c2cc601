/*
 * Computes 2D arm joint positions from the bike physics body in one of two ways. One uses a
 * fixed-length lower arm with a scaled upper arm; the other pulls a two-segment chain to the crash
 * lengths.
 */
using UnityEngine;

public class RiderArm {
	public Vector2 shoulder;
	public Vector2 lowerArmElbow;
	public Vector2 upperArmElbow;
	public Vector2 hand;
	
	public float shoulderPosition = 0.76f;		// 0.5 = to the back (ass), 0.0 = to the front (shoulder).
	public int constraintIterations = 2;
	public float upperArmScale;
	public float upperArmScaleFactor = 0.75f;
	
	public float standardUpperArmLength = 0.4f;
	public float standardLowerArmLength = 0.7f;
	public float crashedUpperArmLength = 0.6f;
	public float crashedLowerArmLength = 0.7f;
	public float crashedUpperArmScale = 1.15f;
	public float minUpperArmLength = 0.02f;
	
	public Vector2 handOffset = new Vector2(-0.09f, 0.0f);
	
	PhysicsPart elbowPart;
	PhysicsPart handPart;
	
	public RiderArm(bool rightArm) {
		if (rightArm) {
			elbowPart = PhysicsPart.RightElbow;
			handPart = PhysicsPart.RightHand;
		} else {
			elbowPart = PhysicsPart.LeftElbow;
			handPart = PhysicsPart.LeftHand;
		}
	}
	
	public void UpdateArm(BikePhysics physics, bool shortUpperArm) {
		Vector2 shoulderPos = physics.GetPosition(PhysicsPart.Shoulder);
		Vector2 assPos = physics.GetPosition(PhysicsPart.Ass);
		shoulder = Vector2.Lerp(assPos, shoulderPos, shoulderPosition);
		
		lowerArmElbow = upperArmElbow = physics.GetPosition(elbowPart);
		hand = physics.GetPosition(handPart);
		hand += handOffset;
		
		// Example: a hand-to-shoulder distance of 1.0 and a lower arm of 0.7 leave an upper arm of
		// 0.3, so the scale is 1 - (0.4 - 0.3) * 0.75 = 0.925. At distance 0.7 the length clamps
		// to 0.02, the upper elbow collapses onto the hand, and the scale is 0.715.
		if (shortUpperArm) {
			Vector2 lowerArmDir = shoulder - hand;
			float lowerArmDirLength = lowerArmDir.magnitude;
			lowerArmDir /= lowerArmDirLength;
			lowerArmElbow = hand + (lowerArmDir * standardLowerArmLength);
			
			float upperArmLength = (lowerArmDirLength - standardLowerArmLength);
			
			if (upperArmLength < minUpperArmLength) {
				upperArmLength = minUpperArmLength;
				upperArmElbow = hand;
			} else {
				upperArmElbow = lowerArmElbow;
			}
			
			upperArmScale = 1.0f - (standardUpperArmLength - upperArmLength) * upperArmScaleFactor;
		
		} else {
			// Each pass moves the elbow along the shoulder line until it sits
			// crashedUpperArmLength away. It then moves the hand along the elbow line until it is
			// crashedLowerArmLength away. The shoulder itself never moves.
			for (int i = 0; i < constraintIterations; i++) {
				Vector2 upperArmDir = shoulder - lowerArmElbow;
				float upperArmDirLength = upperArmDir.magnitude;
				float upperArmDelta = (upperArmDirLength - crashedUpperArmLength) / upperArmDirLength;
				lowerArmElbow += upperArmDir * upperArmDelta;
				
				Vector2 lowerArmDir = lowerArmElbow - hand;
				float lowerArmDirLength = lowerArmDir.magnitude;
				float lowerArmDelta = (lowerArmDirLength - crashedLowerArmLength) / lowerArmDirLength;
				hand += lowerArmDir * lowerArmDelta;
			}
			
			upperArmElbow = lowerArmElbow;
			
			upperArmScale = crashedUpperArmScale;
		}
	}
	
	/// <summary>
	/// Copies only the computed pose and scale, not the length settings or which side the arm is
	/// on.
	/// </summary>
	public void Copy(RiderArm arm) {
		shoulder = arm.shoulder;
		lowerArmElbow = arm.lowerArmElbow;
		upperArmElbow = arm.upperArmElbow;
		hand = arm.hand;
		upperArmScale = arm.upperArmScale;
	}
}
