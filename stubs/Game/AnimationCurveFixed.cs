// Stand-in for the game's AnimationCurveFixed (the game can't be had here): only what the plug-in calls.
using System.Collections.Generic;
using BoplFixedMath;

/// <summary>A piecewise-linear curve of (time, value) keys.</summary>
public partial class AnimationCurveFixed
{
    public List<Vec2> keys = new List<Vec2>();

    public AnimationCurveFixed() { }
    public AnimationCurveFixed(params Vec2[] keys) { this.keys.AddRange(keys); }

    public Fix Evaluate(Fix t)
    {
        if (keys.Count == 0) return Fix.One;
        if (t <= keys[0].x) return keys[0].y;
        for (int i = 1; i < keys.Count; i++)
        {
            if (t > keys[i].x) continue;
            Vec2 a = keys[i - 1], b = keys[i];
            Fix span = b.x - a.x;
            return span == Fix.Zero ? b.y : a.y + (b.y - a.y) * ((t - a.x) / span);
        }
        return keys[keys.Count - 1].y;
    }
}
