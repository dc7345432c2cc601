using UnityEngine;

namespace StateChanges
{
	// Reparenting as a Transform call: child keeps its local position, rotation and scale under the new parent.
	public static class TransformStateChanges
	{
		public static void AddChild(this Transform parent, Transform child)
		{
			GameObjectTools.AddChild(parent, child);
		}
	}
}
