using System;
using System.Globalization;
using System.Text;

using Elnovik.IO;

namespace Elnovik.Mime {
    /// <summary>
    /// Represents unstructured header text that may hold RFC 2047 encoded words, such as
    /// "=?iso-8859-1?Q?Andr=E9?=". Parse decodes the text into Unicode; Assemble encodes the
    /// Unicode text in Charset when it is not all ASCII.
    /// </summary>
    public class Text : FieldBody {
        /// <summary>
        /// Makes the code pages of older mail, such as windows-1252 and koi8-r, known to
        /// Encoding.GetEncoding.
        /// </summary>
        static Text() {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public Text() {
            mUnicodeText = "";
            mCharset = US_ASCII;
        }

        public Text(Text other) : base(other) {
            mUnicodeText = other.mUnicodeText;
            mCharset = other.mCharset;
        }

        public Text(ByteString bstr) : base(bstr) {
            mUnicodeText = "";
            mCharset = US_ASCII;
        }

        public override Object Clone() {
            return new Text(this);
        }

        /// <summary>
        /// Gets or sets the decoded text. Setting it chooses Charset: us-ascii when every char
        /// is ASCII, else utf-8.
        /// </summary>
        public string UnicodeText {
            get {
                return mUnicodeText;
            }

            set {
                SetUnicodeText(value, IsAscii(value) ? US_ASCII : "utf-8");
            }
        }

        /// <summary>
        /// Sets the decoded text and the charset that Assemble encodes it in.
        /// </summary>
        public void SetUnicodeText(string text, string charset) {
            mUnicodeText = text;
            mCharset = charset;
            Modified = true;
        }

        public string Charset {
            get {
                return mCharset;
            }
        }

        /// <summary>
        /// Unfolds the text and decodes each encoded word. Whitespace between two adjacent
        /// encoded words is dropped; an encoded word that is malformed or names an unknown
        /// charset is kept as it stands. Charset becomes the first encoded word's charset.
        /// </summary>
        public override void Parse() {
            mIsModified = false;
            mText = null;
            mCharset = "";

            ByteString unfolded = FieldBody.Unfold(mString);
            byte[] data = unfolded.Data;
            int pos = unfolded.Offset;
            int end = pos + unfolded.Length;
            StringBuilder result = new StringBuilder();
            bool lastWasEncoded = false;

            while (pos < end) {
                int space = pos;
                pos = TextUtil.SkipWhiteSpace(data, pos, end);
                int wordBegin = pos;
                pos = TextUtil.SkipNonWhiteSpace(data, pos, end);
                string word = Encoding.Latin1.GetString(data, wordBegin, pos - wordBegin);

                string charset;
                string decoded = DecodeWord(word, out charset);
                if (decoded == null || !lastWasEncoded) {
                    result.Append(Encoding.Latin1.GetString(data, space, wordBegin - space));
                }
                if (decoded == null) {
                    result.Append(word);
                } else {
                    result.Append(decoded);
                    if (mCharset.Length == 0) {
                        mCharset = charset;
                    }
                }
                lastWasEncoded = decoded != null;
            }

            mUnicodeText = result.ToString();
            if (mCharset.Length == 0) {
                mCharset = US_ASCII;
            }
        }

        /// <summary>
        /// Writes text that is all ASCII as it is, other text as B encoded words in Charset,
        /// separated by spaces, then folds the result.
        /// </summary>
        public override void Assemble() {
            if (mIsModified) {
                mString = ByteString.Empty;
                mText = null;

                if (IsAscii(mUnicodeText)) {
                    mString = new ByteString(mUnicodeText);
                } else {
                    Encoding encoding = Encoding.GetEncoding(mCharset);
                    string prefix = "=?" + mCharset + "?B?";
                    // Each word holds as many whole chars as fit in 75 chars of encoded word.
                    int maxBytes = (75 - prefix.Length - 2) / 4 * 3;
                    ByteStringBuilder b = new ByteStringBuilder();
                    int begin = 0;
                    while (begin < mUnicodeText.Length) {
                        int end = NextCharEnd(begin);
                        while (end < mUnicodeText.Length &&
                               encoding.GetByteCount(mUnicodeText.Substring(begin, NextCharEnd(end) - begin)) <= maxBytes) {
                            end = NextCharEnd(end);
                        }
                        if (b.Length > 0) {
                            b.Append((byte)' ');
                        }
                        b.Append(prefix);
                        b.Append(Convert.ToBase64String(encoding.GetBytes(mUnicodeText.Substring(begin, end - begin))));
                        b.Append("?=");
                        begin = end;
                    }
                    mString = b.ToByteString();
                }

                MaybeFold();
                mIsModified = false;
            }
        }

        /// <summary>
        /// Decodes an encoded word "=?charset?B?text?=" or "=?charset?Q?text?=".
        /// </summary>
        /// <returns>The decoded text, or null when the word is not a well-formed encoded
        /// word in a known charset.</returns>
        private static string DecodeWord(string word, out string charset) {
            charset = null;
            string[] parts = word.Split('?');
            if (parts.Length != 5 || parts[0] != "=" || parts[4] != "=") {
                return null;
            }

            byte[] bytes;
            string encoded = parts[3];
            if (string.Compare(parts[2], "B", true) == 0) {
                try {
                    bytes = Convert.FromBase64String(encoded);
                } catch (FormatException) {
                    return null;
                }
            } else if (string.Compare(parts[2], "Q", true) == 0) {
                bytes = DecodeQ(encoded);
                if (bytes == null) {
                    return null;
                }
            } else {
                return null;
            }

            Encoding encoding;
            try {
                encoding = Encoding.GetEncoding(parts[1]);
            } catch (ArgumentException) {
                return null;
            }
            charset = parts[1];
            return encoding.GetString(bytes);
        }

        /// <summary>
        /// Decodes Q text: '_' is a space and "=XX" the byte of that hex value.
        /// </summary>
        /// <returns>The bytes, or null when an '=' is not followed by two hex digits.</returns>
        private static byte[] DecodeQ(string encoded) {
            ByteStringBuilder b = new ByteStringBuilder(encoded.Length);
            for (int i = 0; i < encoded.Length; i++) {
                char ch = encoded[i];
                if (ch == '_') {
                    b.Append((byte)' ');
                } else if (ch == '=') {
                    byte value;
                    if (i + 2 >= encoded.Length ||
                        !byte.TryParse(encoded.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier, null, out value)) {
                        return null;
                    }
                    b.Append(value);
                    i += 2;
                } else {
                    b.Append((byte)ch);
                }
            }
            return b.ToByteString().Data;
        }

        /// <summary>
        /// Returns the index past the char at index, keeping a surrogate pair whole.
        /// </summary>
        private int NextCharEnd(int index) {
            if (char.IsHighSurrogate(mUnicodeText[index]) && index + 1 < mUnicodeText.Length) {
                return index + 2;
            }
            return index + 1;
        }

        private static bool IsAscii(string s) {
            for (int i = 0; i < s.Length; i++) {
                if (s[i] > 127) {
                    return false;
                }
            }
            return true;
        }

        private const string US_ASCII = "us-ascii";

        private string mUnicodeText;
        private string mCharset;
    }
}
