using System;
using System.Text;

namespace Elnovik.IO {
    /// <summary>
    /// An immutable slice of a byte array. Substrings share the array of the string
    /// they are taken from; callers index Data from Offset to Offset + Length.
    /// </summary>
    public class ByteString {
        /// <summary>
        /// The empty byte string.
        /// </summary>
        public static readonly ByteString Empty = new ByteString(new byte[0]);

        /// <summary>
        /// Constructs a byte string over the whole array.
        /// </summary>
        /// <param name="data">The bytes.</param>
        public ByteString(byte[] data) : this(data, 0, data.Length) {
        }

        /// <summary>
        /// Constructs a byte string with one byte a char; chars over 255 become '?'.
        /// </summary>
        /// <param name="s">The text.</param>
        public ByteString(string s) : this(Encoding.Latin1.GetBytes(s)) {
        }

        /// <summary>
        /// Constructs a slice of the array.
        /// </summary>
        internal ByteString(byte[] data, int offset, int length) {
            mData = data;
            mOffset = offset;
            mLength = length;
        }

        /// <summary>
        /// Gets the array that holds the bytes.
        /// </summary>
        public byte[] Data {
            get {
                return mData;
            }
        }

        /// <summary>
        /// Gets the index of the first byte in Data.
        /// </summary>
        public int Offset {
            get {
                return mOffset;
            }
        }

        /// <summary>
        /// Gets the number of bytes.
        /// </summary>
        public int Length {
            get {
                return mLength;
            }
        }

        /// <summary>
        /// Returns the slice that starts offset bytes after this string's start, sharing Data.
        /// </summary>
        /// <param name="offset">The start, counted from this string's start.</param>
        /// <param name="length">The number of bytes.</param>
        /// <returns>The slice.</returns>
        public ByteString Substring(int offset, int length) {
            if (offset < 0 || length < 0 || mLength - offset < length) {
                throw new ArgumentOutOfRangeException();
            }
            return new ByteString(mData, mOffset + offset, length);
        }

        /// <summary>
        /// Returns this string without leading and trailing space, tab, CR and LF.
        /// </summary>
        /// <returns>The trimmed slice.</returns>
        public ByteString Trim() {
            int begin = mOffset;
            int end = mOffset + mLength;
            while (begin < end && IsWhiteSpace(mData[begin])) {
                begin++;
            }
            while (end > begin && IsWhiteSpace(mData[end - 1])) {
                end--;
            }
            return new ByteString(mData, begin, end - begin);
        }

        /// <summary>
        /// Returns the bytes as text, each byte as the char of the same code.
        /// </summary>
        public override string ToString() {
            return Encoding.Latin1.GetString(mData, mOffset, mLength);
        }

        /// <summary>
        /// Compares two byte ranges as ASCII text, ignoring case.
        /// </summary>
        /// <returns>Negative, zero or positive; zero only for the same length and letters.</returns>
        public static int strcasecmp(byte[] a, int aOffset, int aLength, byte[] b, int bOffset, int bLength) {
            int length = Math.Min(aLength, bLength);
            for (int i = 0; i < length; i++) {
                int diff = ToLower(a[aOffset + i]) - ToLower(b[bOffset + i]);
                if (diff != 0) {
                    return diff;
                }
            }
            return aLength - bLength;
        }

        /// <summary>
        /// Tells whether the byte is a space, tab, CR or LF.
        /// </summary>
        internal static bool IsWhiteSpace(byte c) {
            return c == (byte)' ' || c == (byte)'\t' || c == (byte)'\r' || c == (byte)'\n';
        }

        private static int ToLower(byte c) {
            if (c >= (byte)'A' && c <= (byte)'Z') {
                return c + 32;
            }
            return c;
        }

        private readonly byte[] mData;
        private readonly int mOffset;
        private readonly int mLength;
    }
}
