/*
 * Represents a 2D line as a normal and an offset, so that Distance returns the signed distance of
 * a point along the normal.
 */
using UnityEngine;
using System;

public struct Plane2
{
    public Vector2 normal;
    public float d; // Distance from zero.

    /// <summary>
    /// The normal is the direction rotated a quarter turn counter-clockwise: left (0,0) and right
    /// (1,0) give normal (0,1) and d 0, and Distance((3,2)) is 2.
    /// </summary>
    public void FromPoints(Vector2 left, Vector2 right)
    {
        Vector2 dir = right - left;
        normal.Set(-dir.y, dir.x);
        normal.Normalize();
        d = -Vector2.Dot(normal, left);
    }

    /// <summary>
    /// The normal is stored as given, so Distance is scaled by its length unless it is a unit
    /// vector.
    /// </summary>
    public void FromPointNormal(Vector2 point, Vector2 normal)
    {
        this.normal = normal;
        this.d = -Vector2.Dot(normal, point);
    }

    public float Distance(Vector2 point)
    {
        return Vector2.Dot(normal, point) + d;
    }
}
