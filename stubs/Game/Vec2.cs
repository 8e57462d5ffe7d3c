// Stand-in for the game's fixed-point vector Vec2 (the game can't be had here): only what the plug-in calls.
using System;
using BoplFixedMath;
using UnityEngine;

[Serializable]
public partial struct Vec2 : IEquatable<Vec2>
{
    public Fix x;
    public Fix y;

    public static readonly Vec2 zero = new Vec2(Fix.Zero, Fix.Zero);
    public static readonly Vec2 up = new Vec2(Fix.Zero, Fix.One);
    public static readonly Vec2 down = new Vec2(Fix.Zero, -Fix.One);
    public static readonly Vec2 right = new Vec2(Fix.One, Fix.Zero);
    public static readonly Vec2 left = new Vec2(-Fix.One, Fix.Zero);

    public Vec2(Fix x, Fix y) { this.x = x; this.y = y; }
    /// <summary>Unit vector pointing at the angle (radians).</summary>
    public Vec2(Fix angle) { x = Fix.Cos(angle); y = Fix.Sin(angle); }

    public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
    public static Vec2 operator -(Vec2 a) => new Vec2(-a.x, -a.y);
    public static Vec2 operator *(Vec2 a, Fix b) => new Vec2(a.x * b, a.y * b);
    public static Vec2 operator *(Fix a, Vec2 b) => new Vec2(a * b.x, a * b.y);
    public static Vec2 operator /(Vec2 a, Fix b) => new Vec2(a.x / b, a.y / b);
    public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

    public static explicit operator Vector2(Vec2 v) => new Vector2((float)v.x, (float)v.y);
    public static explicit operator Vec2(Vector3 v) => new Vec2((Fix)v.x, (Fix)v.y);

    public static Fix Dot(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;
    public static Fix SqrMagnitude(Vec2 v) => v.x * v.x + v.y * v.y;
    public static Fix Magnitude(Vec2 v) => Fix.Sqrt(SqrMagnitude(v));
    public static Fix Distance(Vec2 a, Vec2 b) => Magnitude(a - b);
    public static Vec2 Lerp(Vec2 a, Vec2 b, Fix t) => a + (b - a) * t;
    /// <summary>Complex product: rotates and scales a by b.</summary>
    public static Vec2 ComplexMul(Vec2 a, Vec2 b) => new Vec2(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x);
    /// <summary>Multiplies by i: a quarter turn counter-clockwise.</summary>
    public static Vec2 MulByI(Vec2 v) => new Vec2(-v.y, v.x);
    public static Vec2 NormalizedSafe(Vec2 v)
    {
        Fix m = Magnitude(v);
        return m == Fix.Zero ? zero : v / m;
    }

    public bool Equals(Vec2 other) => this == other;
    public override bool Equals(object obj) => obj is Vec2 v && this == v;
    public override int GetHashCode() => x.GetHashCode() * 31 + y.GetHashCode();
    public override string ToString() => "(" + x + ", " + y + ")";
}
