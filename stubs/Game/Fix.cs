// Stand-in for the game's fixed-point number (the game can't be had here): only what the plug-in calls.
using System;
using System.Globalization;

namespace BoplFixedMath
{
    /// <summary>32.32 fixed-point number kept in a long.</summary>
    [Serializable]
    public partial struct Fix : IEquatable<Fix>, IComparable<Fix>
    {
        public const int FractionBits = 32;
        private const long OneRaw = 1L << FractionBits;
        private const double Scale = 4294967296.0;

        public long RawValue;

        public static readonly Fix Zero = default;
        public static readonly Fix One = FromRaw(OneRaw);
        public static readonly Fix Half = FromRaw(OneRaw / 2);
        public static readonly Fix MaxValue = FromRaw(long.MaxValue);
        public static readonly Fix PiTimes2 = (Fix)(Math.PI * 2.0);

        public static Fix FromRaw(long raw) { Fix f; f.RawValue = raw; return f; }

        public static Fix operator +(Fix a, Fix b) => FromRaw(a.RawValue + b.RawValue);
        public static Fix operator -(Fix a, Fix b) => FromRaw(a.RawValue - b.RawValue);
        public static Fix operator -(Fix a) => FromRaw(-a.RawValue);
        public static Fix operator *(Fix a, Fix b) => FromRaw((long)(((Int128)a.RawValue * b.RawValue) >> FractionBits));
        public static Fix operator /(Fix a, Fix b)
        {
            if (b.RawValue == 0) throw new DivideByZeroException("Fix division by zero");
            return FromRaw((long)(((Int128)a.RawValue << FractionBits) / b.RawValue));
        }
        public static bool operator ==(Fix a, Fix b) => a.RawValue == b.RawValue;
        public static bool operator !=(Fix a, Fix b) => a.RawValue != b.RawValue;
        public static bool operator <(Fix a, Fix b) => a.RawValue < b.RawValue;
        public static bool operator >(Fix a, Fix b) => a.RawValue > b.RawValue;
        public static bool operator <=(Fix a, Fix b) => a.RawValue <= b.RawValue;
        public static bool operator >=(Fix a, Fix b) => a.RawValue >= b.RawValue;

        public static explicit operator Fix(int value) => FromRaw((long)value << FractionBits);
        public static explicit operator Fix(long value) => FromRaw(value << FractionBits);
        public static explicit operator Fix(float value) => FromRaw((long)Math.Round(value * Scale));
        public static explicit operator Fix(double value) => FromRaw((long)Math.Round(value * Scale));
        public static explicit operator float(Fix value) => (float)(value.RawValue / Scale);
        public static explicit operator double(Fix value) => value.RawValue / Scale;
        public static explicit operator int(Fix value) => (int)(value.RawValue >> FractionBits);

        public static Fix Abs(Fix value) => value.RawValue < 0 ? -value : value;
        public static Fix Max(Fix a, Fix b) => a > b ? a : b;
        public static Fix Min(Fix a, Fix b) => a < b ? a : b;
        public static Fix Clamp(Fix value, Fix min, Fix max) => value < min ? min : value > max ? max : value;
        public static Fix Clamp01(Fix value) => Clamp(value, Zero, One);
        public static Fix Floor(Fix value) => FromRaw(value.RawValue & ~(OneRaw - 1));
        public static Fix Sqrt(Fix value) => value.RawValue <= 0 ? Zero : (Fix)Math.Sqrt((double)value);
        public static Fix Sin(Fix angle) => (Fix)Math.Sin((double)angle);
        public static Fix Cos(Fix angle) => (Fix)Math.Cos((double)angle);
        public static Fix Atan2(Fix y, Fix x) => (Fix)Math.Atan2((double)y, (double)x);

        public bool Equals(Fix other) => RawValue == other.RawValue;
        public override bool Equals(object obj) => obj is Fix f && f.RawValue == RawValue;
        public override int GetHashCode() => RawValue.GetHashCode();
        public int CompareTo(Fix other) => RawValue.CompareTo(other.RawValue);
        public override string ToString() => ((double)this).ToString("0.######", CultureInfo.InvariantCulture);
    }
}
