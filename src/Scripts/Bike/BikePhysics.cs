/*
 * Stores the 2D positions of 48 physics points as interleaved x,y floats, and once per fixed step
 * derives each point's velocity from how far it moved since the previous step.
 */
using UnityEngine;

public class BikePhysics
{
	public float[] positions;

	private float[] oldPositions;

	public Vector2[] velocities;

	public bool firstTime = true;

	public BikePhysics()
	{
		this.positions = new float[96];
		this.oldPositions = new float[96];
		this.velocities = new Vector2[96];
	}

	public Vector2 GetPosition(PhysicsPart index)
	{
		// Point n sits at positions[2n] (x) and positions[2n+1] (y).
		return new Vector2(this.positions[(int)index * 2], this.positions[(int)index * 2 + 1]);
	}

	public void FixedUpdate()
	{
		float fixedDeltaTime = Time.fixedDeltaTime;
		for (int i = 0; i < 48; i++)
		{
			// On the first call there is no previous position yet, so only the snapshot is taken
			// and the velocities stay zero. Example: x moving from 1.0 to 1.2 over a 0.02 step
			// gives a velocity of 10.
			if (!this.firstTime)
			{
				this.velocities[i].x = (this.positions[i * 2] - this.oldPositions[i * 2]) / fixedDeltaTime;
				this.velocities[i].y = (this.positions[i * 2 + 1] - this.oldPositions[i * 2 + 1]) / fixedDeltaTime;
			}
			this.oldPositions[i * 2] = this.positions[i * 2];
			this.oldPositions[i * 2 + 1] = this.positions[i * 2 + 1];
		}
		this.firstTime = false;
	}
}
