/*
 * BuildFence lays fixed-length sprite sections end to end along the track at depth z, each tilted
 * to follow the track height. SetCameraViewSize uses that z to work out how wide the camera's view
 * is at the fence. Update then switches each section on or off by whether it overlaps the camera's
 * horizontal range. BuildFence has to run before SetCameraViewSize, and Update does nothing until
 * SetCameraViewSize has been called.
 */
using System.Collections.Generic;
using UnityEngine;
using CameraExtensionMethods;

// A row of fence sections standing along the track at one depth; only the sections near the camera are kept active.
public class Fence : MonoBehaviour
{
    public enum Type { Near, Far }

    private const float SectionLength = 6f;

    private readonly List<Transform> sections = new List<Transform>();
    private Transform cameraTransform;
    private float halfViewWidth;
    private float z;

    public void BuildFence(Type type, UIAtlas atlas, MutableDictionary environmentInfo, Track track, float z)
    {
        this.z = z;
        string spriteName = (string)environmentInfo["environment"] + "_fence_" + (type == Type.Near ? "near" : "far");
        UISpriteData spriteData = atlas.GetSprite(spriteName);
        if (spriteData == null)
        {
            Debug.LogWarning("No fence sprite " + spriteName);
            return;
        }

        // One copy of the atlas material is shared by all sections of this fence, so setting its
        // render queue leaves the atlas material unchanged.
        Material material = new Material(atlas.spriteMaterial);
        material.renderQueue = (int)(type == Type.Near ? GameRenderQueue.FenceNear : GameRenderQueue.FenceFar);
        // Each step adds a random gap of 0 to 1. A section is only placed if it ends before
        // actualLength. With zero gaps and length 20, sections start at 0, 6 and 12; one at 18
        // would end at 24.
        for (float x = track.startLapPosition; x + SectionLength < track.actualLength; x += SectionLength + Random.Range(0f, 1f))
        {
            Sprite section = Sprite.Create(atlas, spriteData);
            section.anchorPoint = Vector2.zero;
            // The width is fixed at 6 and the height keeps the sprite's proportions, so a 120×40
            // sprite becomes 6×2. Mathf.Max keeps a zero-width sprite from dividing by zero.
            section.size = new Vector2(SectionLength, SectionLength * section.size.y / Mathf.Max(section.size.x, 1f));
            section.ReMesh();
            section.renderer.sharedMaterial = material;

            float y0 = track.GetInterpolatedHeightAt(x);
            float y1 = track.GetInterpolatedHeightAt(x + SectionLength);
            Transform t = section.transform;
            t.parent = transform;
            t.localPosition = new Vector3(x, y0, z);
            // The section is rotated by the vector from its start height to the height 6 units on.
            t.localRotation = Drasania.Math.ToRotation(new Vector2(SectionLength, y1 - y0));
            sections.Add(t);
        }
    }

    public void SetCameraViewSize(Camera camera)
    {
        cameraTransform = camera.transform;
        // The distance is measured from the camera to the fence's z. For a perspective camera the
        // view widens with distance, so fences at different depths get different widths.
        halfViewWidth = camera.GetViewSizeAtDistance(z - cameraTransform.position.z).x / 2f;
    }

    void Update()
    {
        if (cameraTransform == null)
            return;

        float cameraX = cameraTransform.position.x;
        for (int i = 0; i < sections.Count; i++)
        {
            float x = sections[i].localPosition.x;
            // A section spans x to x+6 and stays visible while that span overlaps the view. With
            // cameraX 100 and half-width 10, a section at 86 ends at 92 and is hidden, while one
            // at 88 ends at 94 and is shown.
            bool visible = x + SectionLength > cameraX - halfViewWidth && x < cameraX + halfViewWidth;
            // SetActive is only called when the state actually changes.
            if (sections[i].gameObject.activeSelf != visible)
                sections[i].gameObject.SetActive(visible);
        }
    }
}
