using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using XDecoration.Core.Package;

namespace XDecoration.Core.Render;

/// <summary>A 2D point/vector in screen pixels.</summary>
public readonly record struct Vec(float X, float Y)
{
    public static Vec operator +(Vec a, Vec b) => new Vec(a.X + b.X, a.Y + b.Y);
    public static Vec operator -(Vec a, Vec b) => new Vec(a.X - b.X, a.Y - b.Y);
    public static Vec operator *(Vec a, float f) => new Vec(a.X * f, a.Y * f);
    public float Length => MathF.Sqrt(X * X + Y * Y);
    /// <summary>
    /// Vectors shorter than 1e-5 normalize to zero instead of dividing by a near-zero length, so a
    /// repeated sample yields a zero tangent rather than NaN.
    /// </summary>
    public Vec Normalized => Length < 1e-5f ? new Vec(0, 0) : this * (1f / Length);
    public Vec Rotate(float deg)
    {
        float r = deg * MathF.PI / 180f, c = MathF.Cos(r), s = MathF.Sin(r);
        return new Vec(X * c - Y * s, X * s + Y * c);
    }
    public PointF P => new PointF(X, Y);
    public static Vec From(PointF p) => new Vec(p.X, p.Y);
}

/// <summary>A polyline with cumulative arc length + a quadratic-bezier "swag" between anchors.</summary>
public sealed class EdgePath
{
    /// <summary>Which window edge this path traces.</summary>
    public required Edge Edge { get; init; }
    /// <summary>Unit vector pointing AWAY from the window body (outward).</summary>
    public required Vec Normal { get; init; }
    public List<Vec> Samples { get; } = new();
    public List<float> Arc { get; } = new();   // arc length at each sample (parallel to Samples)
    public float Length => Arc.Count == 0 ? 0 : Arc[^1];
    /// <summary>Anchor (pin) points + per-segment mid control points.</summary>
    public List<Vec> Anchors { get; } = new();
    public List<Vec> SwagMids { get; } = new();

    /// Map this edge to the corresponding package Edges flag.
    public Edges Flag => Edge switch { Edge.Top => Edges.Boven, Edge.Left => Edges.Links, _ => Edges.Rechts };

    /// Binary-search the sample whose arc >= arc (clamped).
    private int IndexFor(float arc)
    {
        int i = Arc.BinarySearch(arc);
        if (i < 0) i = ~i;
        // Clamping to at least 1 keeps i - 1 a valid index; callers read the segment from
        // Samples[i - 1] to Samples[i].
        return Math.Clamp(i, 1, Math.Max(1, Samples.Count - 1));
    }

    /// <summary>Point at arc length <paramref name="arc"/> (clamped to [0, Length]).</summary>
    public Vec At(float arc)
    {
        if (Samples.Count == 0) return new Vec(0, 0);
        if (arc <= 0) return Samples[0];
        if (arc >= Length) return Samples[^1];
        int i = IndexFor(arc);
        // The floor of 0.0001 avoids dividing by zero when two samples share the same arc value.
        float t = (arc - Arc[i - 1]) / Math.Max(0.0001f, Arc[i] - Arc[i - 1]);
        return Samples[i - 1] + (Samples[i] - Samples[i - 1]) * t;
    }

    /// <summary>Unit tangent at arc length (direction of increasing arc).</summary>
    public Vec TangentAt(float arc)
    {
        // With fewer than two samples there is no segment, so the tangent falls back to the edge's
        // natural direction.
        if (Samples.Count < 2) return Edge == Edge.Top ? new Vec(1f, 0f) : new Vec(0f, 1f);
        int i = IndexFor(Math.Clamp(arc, 0, Length));
        return (Samples[i] - Samples[i - 1]).Normalized;
    }

    /// <summary>
    /// Normal at arc length: perpendicular to the tangent, flipped so it points to the same
    /// side as <see cref="Normal"/> (outward).
    /// </summary>
    public Vec NormalAt(float arc)
    {
        var t = TangentAt(arc);
        // Both perpendiculars are candidates; the dot product with the edge's fixed Normal picks
        // the outward one, so curvature never flips it inward.
        var outward = new Vec(-t.Y, t.X);                     // 90 deg CCW of tangent
        float dot = outward.X * Normal.X + outward.Y * Normal.Y;
        return dot < 0 ? outward * -1 : outward;
    }

    /// <summary>
    /// Build an edge path from <paramref name="start"/> to <paramref name="end"/> (window-space).
    /// <para>Geometry: a polyline of anchors about <c>span</c> apart (at least 20 px), with a
    /// parabolic sag <c>4·t·(1-t)</c> between each pair, towards <paramref name="normal"/>,
    /// capped at 30% of the segment length.</para>
    /// </summary>
    public static EdgePath Build(Edge edge, Vec start, Vec end, Vec normal, float span, float sag)
    {
        var p = new EdgePath { Edge = edge, Normal = normal };
        float len = (end - start).Length;
        // Anchor count is length over span (span at least 20), rounded, and at least 1; a 500 px
        // edge with span 120 gets round(4.17) = 4 segments.
        int n = Math.Max(1, (int)MathF.Round(len / Math.Max(20f, span)));
        for (int i = 0; i <= n; i++) p.Anchors.Add(start + (end - start) * (i / (float)n));

        float acc = 0;
        Vec last = start;
        for (int i = 0; i < n; i++)
        {
            var A = p.Anchors[i]; var B = p.Anchors[i + 1];
            float seg = (B - A).Length;
            // The sag is capped at 30% of the segment, so a 40 px segment sags at most 12 px
            // whatever sag is asked for.
            float cd = Math.Min(sag, seg * 0.30f);
            var mid = A + (B - A) * 0.5f + normal * cd;
            p.SwagMids.Add(mid);
            // About one sample per 2 px, never fewer than 4 per segment.
            int k = Math.Max(4, (int)(seg / 2f));
            // Segments after the first skip j = 0 because that point equals the previous segment's
            // last sample, which would otherwise add a zero-length step.
            for (int j = (i == 0 ? 0 : 1); j <= k; j++)
            {
                float t = j / (float)k;
                // The bend is 0 at both anchors and 1 at t = 0.5, so the curve stays pinned at
                // anchors and reaches full sag mid-segment.
                float bend = 4f * t * (1f - t);
                var pt = A + (B - A) * t + normal * (cd * bend);
                // Arc holds the running polyline length and starts at 0, so it stays ascending, as
                // the binary search in IndexFor requires.
                if (p.Samples.Count > 0) acc += (pt - last).Length;
                p.Samples.Add(pt); p.Arc.Add(acc);
                last = pt;
            }
        }
        return p;
    }
}

public enum Edge { Top, Left, Right }

/// <summary>One pre-generated stroke (a tinsel strand or a pine needle).</summary>
readonly record struct Stroke(Vec A, Vec B, Vec C, Color Color, Color Light, float Width, bool Curved);
