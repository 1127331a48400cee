using Elnovik.IO;

namespace Elnovik.Mime {
    /// <summary>
    /// Splits header text into RFC 5322 lexical tokens: specials, atoms, quoted strings,
    /// comments and domain literals. Whitespace between tokens is skipped. A token's span
    /// includes its delimiters; one that is not closed runs to the end.
    /// </summary>
    internal class Rfc822Tokenizer {
        /// <summary>The end of the text.</summary>
        public const int EOF = 0;
        /// <summary>One special byte.</summary>
        public const int SPECIAL = 1;
        /// <summary>A run of atom bytes.</summary>
        public const int ATOM = 2;
        /// <summary>A quoted string, with its quotes.</summary>
        public const int QUOTED_STRING = 4;
        /// <summary>A comment, with its parentheses.</summary>
        public const int COMMENT = 8;
        /// <summary>A domain literal, with its brackets.</summary>
        public const int DOMAIN_LITERAL = 16;

        /// <summary>
        /// The bytes that are not atom bytes; those of them that open a delimited token too.
        /// </summary>
        private const string SPECIALS = "()<>@,;:\\\".[]";
        private const string DELIMITERS = "\"([";

        public Rfc822Tokenizer(byte[] buf, int begin, int end)
            : this(buf, begin, end, SPECIALS, DELIMITERS) {
        }

        /// <summary>
        /// Constructs a tokenizer with its own set of specials, of which the delimiters open
        /// quoted strings, comments or domain literals.
        /// </summary>
        protected Rfc822Tokenizer(byte[] buf, int begin, int end, string specials, string delimiters) {
            mBuf = buf;
            mPos = begin;
            mEnd = end;
            mTokenBegin = begin;
            mTokenEnd = begin;
            mSpecials = specials;
            mDelimiters = delimiters;
        }

        /// <summary>
        /// Gets the index of the token's first byte in the buffer.
        /// </summary>
        public int TokenBegin {
            get {
                return mTokenBegin;
            }
        }

        /// <summary>
        /// Gets the index just past the token's last byte in the buffer.
        /// </summary>
        public int TokenEnd {
            get {
                return mTokenEnd;
            }
        }

        /// <summary>
        /// Skips whitespace and reads the next token.
        /// </summary>
        /// <returns>The token's type; EOF at the end.</returns>
        public virtual int ParseNext() {
            mPos = TextUtil.SkipWhiteSpace(mBuf, mPos, mEnd);
            mTokenBegin = mPos;
            int type = EOF;
            if (mPos < mEnd) {
                byte ch = mBuf[mPos];
                if (mDelimiters.IndexOf((char)ch) >= 0) {
                    mPos = TextUtil.SkipComment(mBuf, mPos, mEnd);
                    type = (ch == (byte)'"') ? QUOTED_STRING : (ch == (byte)'(') ? COMMENT : DOMAIN_LITERAL;
                }
                else if (IsAtomByte(ch, mSpecials)) {
                    while (mPos < mEnd && IsAtomByte(mBuf[mPos], mSpecials)) {
                        mPos++;
                    }
                    type = ATOM;
                }
                else {
                    // A special, or a control byte, is a token of one byte.
                    mPos++;
                    type = SPECIAL;
                }
            }
            mTokenEnd = mPos;
            return type;
        }

        /// <summary>
        /// Appends a delimited token's text without its opening and closing delimiter.
        /// </summary>
        /// <param name="b">The builder to append to.</param>
        /// <param name="buf">The buffer that holds the token.</param>
        /// <param name="begin">The index of the opening delimiter.</param>
        /// <param name="end">The index just past the token.</param>
        /// <param name="unescape">Whether a backslash pair becomes the byte that it escapes.</param>
        public static void AppendDelimited(ByteStringBuilder b, byte[] buf, int begin, int end, bool unescape) {
            byte close = TextUtil.Closing(buf[begin]);
            int pos = begin + 1;
            while (pos < end) {
                byte ch = buf[pos];
                if (ch == (byte)'\\' && pos + 1 < end) {
                    if (!unescape) {
                        b.Append(ch);
                    }
                    b.Append(buf[pos + 1]);
                    pos += 2;
                }
                else {
                    // The last byte is dropped only when it closes the token.
                    if (pos + 1 == end && ch == close) {
                        break;
                    }
                    b.Append(ch);
                    pos++;
                }
            }
        }

        /// <summary>
        /// Returns s itself when it holds only atom bytes and whitespace, such as a phrase of
        /// words or a folded run of encoded words; else s in double quotes, with '"' and '\'
        /// escaped by a backslash.
        /// </summary>
        public static ByteString QuoteIfNecessary(ByteString s) {
            return QuoteIfNecessary(s, SPECIALS, true);
        }

        /// <summary>
        /// Returns s itself when it is not empty and holds only bytes that are not specials,
        /// whitespace or control bytes, whitespace aside when whiteSpaceAllowed; else s in double quotes,
        /// with '"' and '\' escaped by a backslash.
        /// </summary>
        internal static ByteString QuoteIfNecessary(ByteString s, string specials, bool whiteSpaceAllowed) {
            byte[] data = s.Data;
            int end = s.Offset + s.Length;
            bool plain = s.Length > 0;
            for (int i = s.Offset; i < end; i++) {
                if (!IsAtomByte(data[i], specials) && !(whiteSpaceAllowed && ByteString.IsWhiteSpace(data[i]))) {
                    plain = false;
                }
            }
            if (plain) {
                return s;
            }

            ByteStringBuilder b = new ByteStringBuilder(s.Length + 2);
            b.Append((byte)'"');
            for (int i = s.Offset; i < end; i++) {
                if (data[i] == (byte)'"' || data[i] == (byte)'\\') {
                    b.Append((byte)'\\');
                }
                b.Append(data[i]);
            }
            b.Append((byte)'"');
            return b.ToByteString();
        }

        /// <summary>
        /// Tells whether the byte may stand in an atom: no whitespace, no control byte and none
        /// of the specials. Bytes over 127 are atom bytes.
        /// </summary>
        private static bool IsAtomByte(byte ch, string specials) {
            return ch > (byte)' ' && ch != 127 && specials.IndexOf((char)ch) < 0;
        }

        private byte[] mBuf;
        private int mPos;
        private int mEnd;
        private int mTokenBegin;
        private int mTokenEnd;
        private string mSpecials;
        private string mDelimiters;
    }
}
