/*
 * Helpers for Unity hierarchies: reparenting while keeping local transforms, instantiating a
 * prefab and returning one of its components, destroying all children at once, and setting a layer
 * on a whole subtree. The GameObject forms of AddChild all forward to the Transform-to-Transform
 * form.
 */
using UnityEngine;

using Object = UnityEngine.Object;

public class GameObjectTools
{
    public static  void AddChild(GameObject parent, GameObject child)
    {
        AddChild( parent.transform, child.transform );
    }

    public static void AddChild(GameObject parent, Transform child)
    {
        AddChild(parent.transform, child);
    }

    public static void AddChild(Transform parent, GameObject child)
    {
        AddChild(parent, child.transform);
    }

    /// <summary>
    /// Setting parent keeps the child's world pose and so changes its local values; restoring the
    /// saved values keeps the same local offset, scale and rotation relative to the new parent.
    /// </summary>
    public static void AddChild(Transform parent, Transform child)
    {
        Vector3 localPosition = child.localPosition;
        Vector3 localScale = child.localScale;
        Quaternion localRotation = child.localRotation;

        child.parent = parent;

        child.localPosition = localPosition;
        child.localScale = localScale;
        child.localRotation = localRotation;
    }

    /// <summary>
    /// Returns the component from the clone's root object only, or null if the root lacks one; the
    /// clone exists either way.
    /// </summary>
    public static T Instantiate<T>(GameObject prefab) where T : Component
    {
        GameObject gameObject = Object.Instantiate( prefab ) as GameObject;
        T objectOfType = gameObject.GetComponent<T>();
        return objectOfType;
    }

    public static void DestroyAllChildrenImmediate(Transform parent)
    {
        while ( parent.childCount > 0)
        {
            // Always takes the last child; DestroyImmediate lowers childCount at once, which lets
            // the loop end.
            Transform child =  parent.GetChild( parent.childCount - 1 );
            Object.DestroyImmediate( child.gameObject );
        }
    }

    /// <summary>
    /// Recurses depth-first, so every descendant gets the layer, not just the direct children.
    /// </summary>
    public static void SetLayer(GameObject gameObject, int layer)
    {
        gameObject.layer = layer;
        for(int i = 0; i < gameObject.transform.childCount; i++)
        {
            SetLayer( gameObject.transform.GetChild( i ).gameObject, layer );
        }
    }
}
