// Stand-in for the game's fixed-point maths (BoplFixedMath.Fix, Vec2), written for this
// project from the plug-in's calls: Q32.32 numbers on a raw long, and 2D vectors of them.
using System;
using BoplFixedMath;
using UnityEngine;

namespace BoplFixedMath
{
    public struct Fix : IComparable<Fix>
    {
        public long m_rawValue;
        const long OneRaw = 1L << 32;

        Fix(long raw) { m_rawValue = raw; }
        public static Fix FromRaw(long raw) => new Fix(raw);

        public static readonly Fix Zero = new Fix(0);
        public static readonly Fix One = new Fix(OneRaw);
        public static readonly Fix MaxValue = new Fix(long.MaxValue);
        public static readonly Fix MinValue = new Fix(long.MinValue);
        public static readonly Fix PI = (Fix)Math.PI;

        public static implicit operator Fix(int i) => new Fix((long)i << 32);
        public static explicit operator Fix(long l) => new Fix(l << 32);
        public static explicit operator Fix(double d) => new Fix((long)Math.Round(d * OneRaw));
        public static explicit operator Fix(float f) => (Fix)(double)f;
        public static explicit operator double(Fix f) => f.m_rawValue / (double)OneRaw;
        public static explicit operator float(Fix f) => (float)(double)f;
        public static explicit operator long(Fix f) => f.m_rawValue >> 32;
        public static explicit operator int(Fix f) => (int)(f.m_rawValue >> 32);

        public static Fix operator +(Fix a, Fix b) => new Fix(a.m_rawValue + b.m_rawValue);
        public static Fix operator -(Fix a, Fix b) => new Fix(a.m_rawValue - b.m_rawValue);
        public static Fix operator -(Fix a) => new Fix(-a.m_rawValue);
        public static Fix operator *(Fix a, Fix b) => new Fix((long)(((Int128)a.m_rawValue * b.m_rawValue) >> 32));
        public static Fix operator /(Fix a, Fix b) => new Fix((long)(((Int128)a.m_rawValue << 32) / b.m_rawValue));
        public static Fix operator %(Fix a, Fix b) => new Fix(a.m_rawValue % b.m_rawValue);
        public static bool operator ==(Fix a, Fix b) => a.m_rawValue == b.m_rawValue;
        public static bool operator !=(Fix a, Fix b) => a.m_rawValue != b.m_rawValue;
        public static bool operator <(Fix a, Fix b) => a.m_rawValue < b.m_rawValue;
        public static bool operator >(Fix a, Fix b) => a.m_rawValue > b.m_rawValue;
        public static bool operator <=(Fix a, Fix b) => a.m_rawValue <= b.m_rawValue;
        public static bool operator >=(Fix a, Fix b) => a.m_rawValue >= b.m_rawValue;
        public int CompareTo(Fix other) => m_rawValue.CompareTo(other.m_rawValue);
        public override bool Equals(object o) => o is Fix f && f == this;
        public override int GetHashCode() => m_rawValue.GetHashCode();
        public override string ToString() => ((double)this).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

        public static Fix Abs(Fix a) => a.m_rawValue < 0 ? -a : a;
        public static Fix Min(Fix a, Fix b) => a < b ? a : b;
        public static Fix Max(Fix a, Fix b) => a > b ? a : b;
        public static Fix Clamp(Fix v, Fix min, Fix max) => v < min ? min : v > max ? max : v;
        public static Fix Clamp01(Fix v) => Clamp(v, Zero, One);
        /// <summary>Nearest whole number, halves away from zero.</summary>
        public static Fix Round(Fix a) => new Fix(((a.m_rawValue + (a.m_rawValue < 0 ? -(OneRaw / 2) : OneRaw / 2)) / OneRaw) * OneRaw);
        public static Fix Floor(Fix a) => new Fix(a.m_rawValue & ~(OneRaw - 1));

        /// <summary>Integer square root on the raw value, so it is the same on every machine.</summary>
        public static Fix Sqrt(Fix a)
        {
            if (a.m_rawValue <= 0) return Zero;
            UInt128 n = (UInt128)a.m_rawValue << 32, x = (UInt128)1 << 64, y;
            while ((y = (x + n / x) >> 1) < x) x = y;
            return new Fix((long)x);
        }

        public static Fix Sin(Fix a) => (Fix)Math.Sin((double)a);
        public static Fix Cos(Fix a) => (Fix)Math.Cos((double)a);
        public static Fix Atan2(Fix y, Fix x) => (Fix)Math.Atan2((double)y, (double)x);
    }
}

public struct Vec2
{
    public Fix x, y;
    public Vec2(Fix x, Fix y) { this.x = x; this.y = y; }
    /// <summary>The unit vector at the angle, in radians.</summary>
    public Vec2(Fix angle) { x = Fix.Cos(angle); y = Fix.Sin(angle); }

    public static readonly Vec2 zero = new Vec2(0, 0);
    public static readonly Vec2 up = new Vec2(0, 1);
    public static readonly Vec2 down = new Vec2(0, -1);
    public static readonly Vec2 left = new Vec2(-1, 0);
    public static readonly Vec2 right = new Vec2(1, 0);

    public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
    public static Vec2 operator -(Vec2 a) => new Vec2(-a.x, -a.y);
    public static Vec2 operator *(Vec2 a, Fix d) => new Vec2(a.x * d, a.y * d);
    public static Vec2 operator *(Fix d, Vec2 a) => new Vec2(a.x * d, a.y * d);
    public static Vec2 operator /(Vec2 a, Fix d) => new Vec2(a.x / d, a.y / d);
    public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);
    public override bool Equals(object o) => o is Vec2 v && v == this;
    public override int GetHashCode() => x.GetHashCode() * 31 + y.GetHashCode();
    public override string ToString() => $"({x}, {y})";

    public static implicit operator Vector2(Vec2 v) => new Vector2((float)v.x, (float)v.y);
    public static explicit operator Vector3(Vec2 v) => new Vector3((float)v.x, (float)v.y, 0);

    public static Fix Dot(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;
    public static Fix SqrMagnitude(Vec2 v) => Dot(v, v);
    public static Fix Magnitude(Vec2 v) => Fix.Sqrt(SqrMagnitude(v));
    public static Fix Distance(Vec2 a, Vec2 b) => Magnitude(a - b);
    /// <summary>The unit vector along v, or zero for a zero vector.</summary>
    public static Vec2 NormalizedSafe(Vec2 v) { var m = Magnitude(v); return m == Fix.Zero ? zero : v / m; }
    /// <summary>Multiplies as complex numbers: rotates a by b's angle and scales by its length.</summary>
    public static Vec2 ComplexMul(Vec2 a, Vec2 b) => new Vec2(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x);
    /// <summary>A quarter turn counter-clockwise.</summary>
    public static Vec2 MulByI(Vec2 v) => new Vec2(-v.y, v.x);
    /// <summary>The angle of a unit vector, in radians.</summary>
    public static Fix NormalizedVectorAngle(Vec2 v) => Fix.Atan2(v.y, v.x);
    /// <summary>Turns a unit vector toward a target unit vector by at most maxAngle radians.</summary>
    public static Vec2 ApproachNormalizedVector(Vec2 current, Vec2 target, Fix maxAngle)
    {
        Fix currentAngle = NormalizedVectorAngle(current), diff = NormalizedVectorAngle(target) - currentAngle;
        while (diff > Fix.PI) diff -= 2 * Fix.PI;
        while (diff < -Fix.PI) diff += 2 * Fix.PI;
        return Fix.Abs(diff) <= maxAngle ? target : new Vec2(currentAngle + (diff > Fix.Zero ? maxAngle : -maxAngle));
    }
}
