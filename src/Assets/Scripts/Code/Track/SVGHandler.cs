/*
 * Builds a mesh in the shape of an image's outline read from an SVG file. Load gets the image size
 * from the svg tag's width and height or its viewBox, and collects the outline's points. It
 * returns null when the file is missing, fewer than three points come out or the size is not
 * positive. The constructor turns the points into y-up vertices placed about an anchor, UVs over
 * the whole image, and triangles from ear clipping. It keeps the untransformed vertices so that
 * TransformMesh can place the mesh again at any time.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

// Reads the outline (first polygon or path of M/L/H/V/Z commands) of a background image from an SVG file
// and makes a mesh of it, so the sprite draws only the image's shape.
public class SVGHandler
{
    private readonly Vector3[] vertices;

    public Mesh mesh { get; private set; }

    public static SVGHandler Load(string path, Vector2 anchor)
    {
        if (!File.Exists(path))
            return null;

        string svg = File.ReadAllText(path);
        float w = Attribute(svg, "width"), h = Attribute(svg, "height");
        List<Vector2> outline = Outline(svg);
        if (outline.Count < 3 || w <= 0f || h <= 0f)
        {
            Debug.LogWarning("Unusable SVG outline: " + path);
            return null;
        }
        return new SVGHandler(outline, w, h, anchor);
    }

    private SVGHandler(List<Vector2> outline, float w, float h, Vector2 anchor)
    {
        vertices = new Vector3[outline.Count];
        Vector2[] uv = new Vector2[outline.Count];
        for (int i = 0; i < outline.Count; i++)
        {
            Vector2 p = outline[i];
            uv[i] = new Vector2(p.x / w, 1f - p.y / h);
            // Anchor is a fraction of the image size that becomes the mesh origin, and SVG y
            // points down, so both y values are flipped. For w 100, h 50, anchor (0.5, 0) and
            // point (20, 10), the UV is (0.2, 0.8) and the vertex is (-30, 40).
            vertices[i] = new Vector3(p.x - anchor.x * w, h - p.y - anchor.y * h, 0f);
        }
        mesh = new Mesh();
        mesh.vertices = vertices;
        mesh.uv = uv;
        // Triangles are set after the vertices, because Unity rejects indices that point past the
        // current vertex array.
        mesh.triangles = Triangulate(outline);
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Works from the vertices made at load time, so scale and offset are not added to those of an
    /// earlier call. Vertex (10, 5) with scale (2, 2) and offset (1, 0) goes to (21, 10).
    /// </summary>
    public void TransformMesh(Vector2 scale, Vector2 offset)
    {
        Vector3[] moved = new Vector3[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            moved[i] = new Vector3(vertices[i].x * scale.x + offset.x, vertices[i].y * scale.y + offset.y, vertices[i].z);
        }
        mesh.vertices = moved;
        mesh.RecalculateBounds();
    }

    private static float Attribute(string svg, string name)
    {
        // Only the digits and dots right after the quote are taken, so a unit after the number is
        // dropped. When the attribute is absent, the viewBox's third or fourth number is used, and
        // 0 if neither is found.
        Match m = Regex.Match(svg, "<svg[^>]*\\s" + name + "=\"([0-9.]+)");
        if (m.Success)
            return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        m = Regex.Match(svg, "viewBox=\"[-0-9.]+[ ,]+[-0-9.]+[ ,]+([0-9.]+)[ ,]+([0-9.]+)");
        return m.Success ? float.Parse(m.Groups[name == "width" ? 1 : 2].Value, CultureInfo.InvariantCulture) : 0f;
    }

    private static List<Vector2> Outline(string svg)
    {
        List<Vector2> points = new List<Vector2>();
        Match m = Regex.Match(svg, "<polygon[^>]*\\spoints=\"([^\"]*)\"");
        // A leading M makes the polygon's number pairs absolute points. "0,0 10,0 10,10" gives
        // (0,0), (10,0) and (10,10), since the token pattern skips commas and spaces.
        string data = m.Success ? "M " + m.Groups[1].Value : null;
        if (data == null)
        {
            m = Regex.Match(svg, "<path[^>]*\\sd=\"([^\"]*)\"");
            if (!m.Success)
                return points;
            data = m.Groups[1].Value;
        }

        char command = 'M';
        Vector2 at = Vector2.zero;
        // Numbers that follow each other with no new letter reuse the last command. Lowercase
        // letters add to the current point, which starts at (0,0).
        MatchCollection tokens = Regex.Matches(data, "[MmLlHhVvZz]|-?[0-9]*\\.?[0-9]+(?:[eE][-+]?[0-9]+)?");
        for (int i = 0; i < tokens.Count; i++)
        {
            string t = tokens[i].Value;
            if (char.IsLetter(t[0]))
            {
                command = t[0];
                // Parsing stops at the first Z, so nothing after the outline is closed is read.
                if (command == 'Z' || command == 'z')
                    break;
                continue;
            }
            float a = float.Parse(t, CultureInfo.InvariantCulture);
            bool relative = char.IsLower(command);
            switch (char.ToUpperInvariant(command))
            {
                case 'H': at.x = relative ? at.x + a : a; break;
                case 'V': at.y = relative ? at.y + a : a; break;
                default:
                    // M and L need a pair of numbers, so a trailing lone number ends the outline
                    // with the points read so far.
                    if (++i >= tokens.Count)
                        return points;
                    float b = float.Parse(tokens[i].Value, CultureInfo.InvariantCulture);
                    at = relative ? at + new Vector2(a, b) : new Vector2(a, b);
                    break;
            }
            points.Add(at);
        }
        return points;
    }

    // Ear clipping; triangles come out clockwise (Unity's front faces) with y pointing up.
    private static int[] Triangulate(List<Vector2> svgPoints)
    {
        // The y values are flipped to match the mesh's y-up vertices. The shoelace sum below is
        // then positive for a counterclockwise outline, and a negative sum reverses the order so
        // the rest can assume counterclockwise.
        List<Vector2> p = svgPoints.ConvertAll(v => new Vector2(v.x, -v.y));
        List<int> left = new List<int>();
        float area = 0f;
        for (int i = 0; i < p.Count; i++)
        {
            left.Add(i);
            Vector2 q = p[(i + 1) % p.Count];
            area += p[i].x * q.y - q.x * p[i].y;
        }
        if (area < 0f)
            left.Reverse();

        List<int> triangles = new List<int>();
        while (left.Count > 3)
        {
            int ear = -1;
            for (int i = 0; i < left.Count && ear < 0; i++)
            {
                int a = left[(i + left.Count - 1) % left.Count], b = left[i], c = left[(i + 1) % left.Count];
                // A non-positive turn marks a reflex or straight vertex, which cannot be an ear.
                if (Cross(p[b] - p[a], p[c] - p[b]) <= 0f)
                    continue;
                bool empty = true;
                foreach (int k in left)
                {
                    // Points on the triangle's edge also count as inside, so a vertex touching the
                    // candidate ear blocks it.
                    if (k != a && k != b && k != c && Inside(p[k], p[a], p[b], p[c]))
                    {
                        empty = false;
                        break;
                    }
                }
                if (empty)
                    ear = i;
            }
            // If no vertex is an ear, the loop stops and what is left of the polygon stays
            // untriangulated.
            if (ear < 0)
                break;
            // Each triangle is written as a, c, b, against the counterclockwise order, so it faces
            // the camera as a clockwise triangle. The last triangle below is written the same way.
            triangles.Add(left[(ear + left.Count - 1) % left.Count]);
            triangles.Add(left[(ear + 1) % left.Count]);
            triangles.Add(left[ear]);
            left.RemoveAt(ear);
        }
        if (left.Count == 3)
        {
            triangles.Add(left[0]);
            triangles.Add(left[2]);
            triangles.Add(left[1]);
        }
        return triangles.ToArray();
    }

    private static float Cross(Vector2 u, Vector2 v)
    {
        return u.x * v.y - u.y * v.x;
    }

    /// <summary>
    /// True when p is left of or on every edge of a counterclockwise triangle.
    /// </summary>
    private static bool Inside(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        return Cross(b - a, p - a) >= 0f && Cross(c - b, p - b) >= 0f && Cross(a - c, p - c) >= 0f;
    }
}
