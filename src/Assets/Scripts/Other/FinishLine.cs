/*
 * Init creates one material in the LapLines render queue. CreateLine uses it to build a flat quad
 * mesh across the drive area at each line's track position.
 */
using UnityEngine;

// Draws the finish line (and the middle line of multi-lap tracks) as strips across the drive area.
public class FinishLine : MonoBehaviour
{
    private const float LineWidth = 0.8f;

    public void Init(MutableDictionary environmentInfo, Shader shader, Track track)
    {
        Material material = new Material(shader);
        material.renderQueue = (int)GameRenderQueue.LapLines;
        CreateLine("Finish Line", track.finishLinePosition, material, track);
        if (track.hasMiddleLine)
        {
            CreateLine("Middle Line", track.middleLinePosition, material, track);
        }
    }

    private void CreateLine(string name, float x, Material material, Track track)
    {
        GameObject line = new GameObject(name);
        line.transform.parent = transform;

        // The quad sits 0.01 above the track height at x.
        float y = track.GetInterpolatedHeightAt(x) + 0.01f;
        float width = track.driveAreaWidth;
        Mesh mesh = new Mesh();
        // The quad is 0.8 wide and centred on x, so x=100 spans 99.6 to 100.4. It runs in z from 0
        // to −driveAreaWidth.
        mesh.vertices = new Vector3[] {
            new Vector3(x - LineWidth / 2f, y, 0f), new Vector3(x + LineWidth / 2f, y, 0f),
            new Vector3(x + LineWidth / 2f, y, -width), new Vector3(x - LineWidth / 2f, y, -width)
        };
        mesh.uv = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        // Two triangles share the 0–2 diagonal. Their vertex order decides which side of the quad
        // is its front.
        mesh.triangles = new int[] { 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateBounds();

        line.AddComponent<MeshFilter>().mesh = mesh;
        line.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
}
