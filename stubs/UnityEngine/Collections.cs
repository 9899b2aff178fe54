// Plain stand-in for Unity.Collections' fixed-size strings: a UTF-8 text of at most 61 or 125
// bytes, longer text being cut, with value equality.
using System;
using System.Text;

namespace Unity.Collections
{
    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        private readonly string value;

        public FixedString64Bytes(string source)
        {
            // Too-long text is cut here, while Unity's constructor throws an ArgumentException
            // when the text exceeds the capacity.
            value = FixedText.Cut(source, 61);
        }

        public static implicit operator FixedString64Bytes(string source) => new FixedString64Bytes(source);
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);

        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => value ?? string.Empty;
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        private readonly string value;

        public FixedString128Bytes(string source)
        {
            value = FixedText.Cut(source, 125);
        }

        public static implicit operator FixedString128Bytes(string source) => new FixedString128Bytes(source);
        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => !a.Equals(b);

        public bool Equals(FixedString128Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString128Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => value ?? string.Empty;
    }

    internal static class FixedText
    {
        internal static string Cut(string source, int maxBytes)
        {
            source ??= string.Empty;
            while (Encoding.UTF8.GetByteCount(source) > maxBytes)
            {
                source = source.Substring(0, source.Length - 1);
            }
            return source;
        }
    }
}
