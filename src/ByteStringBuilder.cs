using System;
using System.Text;

namespace Elnovik.IO {
    /// <summary>
    /// A growable byte buffer that makes byte strings.
    /// </summary>
    public class ByteStringBuilder {
        /// <summary>
        /// Constructs an empty builder.
        /// </summary>
        public ByteStringBuilder() : this(16) {
        }

        /// <summary>
        /// Constructs an empty builder with room for capacity bytes.
        /// </summary>
        /// <param name="capacity">The first size of the buffer.</param>
        public ByteStringBuilder(int capacity) {
            mData = new byte[Math.Max(capacity, 1)];
            mLength = 0;
        }

        /// <summary>
        /// Gets the number of bytes appended so far.
        /// </summary>
        public int Length {
            get {
                return mLength;
            }
        }

        /// <summary>
        /// Appends one byte.
        /// </summary>
        public void Append(byte c) {
            Reserve(1);
            mData[mLength] = c;
            mLength++;
        }

        /// <summary>
        /// Appends length bytes of data, starting at offset.
        /// </summary>
        public void Append(byte[] data, int offset, int length) {
            Reserve(length);
            Array.Copy(data, offset, mData, mLength, length);
            mLength += length;
        }

        /// <summary>
        /// Appends the bytes of a byte string.
        /// </summary>
        public void Append(ByteString s) {
            Append(s.Data, s.Offset, s.Length);
        }

        /// <summary>
        /// Appends the text with one byte a char, as ByteString(string) makes them.
        /// </summary>
        public void Append(string s) {
            Append(new ByteString(s));
        }

        /// <summary>
        /// Returns a copy of the bytes appended so far.
        /// </summary>
        public ByteString ToByteString() {
            byte[] data = new byte[mLength];
            Array.Copy(mData, 0, data, 0, mLength);
            return new ByteString(data);
        }

        /// <summary>
        /// Returns the bytes as text, each byte as the char of the same code.
        /// </summary>
        public override string ToString() {
            return Encoding.Latin1.GetString(mData, 0, mLength);
        }

        private void Reserve(int length) {
            if (mData.Length - mLength < length) {
                byte[] data = new byte[Math.Max(2 * mData.Length, mLength + length)];
                Array.Copy(mData, 0, data, 0, mLength);
                mData = data;
            }
        }

        private byte[] mData;
        private int mLength;
    }
}
