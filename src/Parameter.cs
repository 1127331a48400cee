using System;

using Elnovik.IO;

namespace Elnovik.Mime {
    /// <summary>
    /// Represents one parameter of a media type, "name=value", where the value is a token or
    /// a quoted string.
    /// </summary>
    public class Parameter : Node {
        public Parameter() {
            mName = "";
            mValue = "";
        }

        public Parameter(Parameter other) : base(other) {
            mName = other.mName;
            mValue = other.mValue;
        }

        public Parameter(ByteString bstr) : base(bstr) {
            mName = "";
            mValue = "";
        }

        public override Object Clone() {
            return new Parameter(this);
        }

        public string Name {
            get {
                return mName;
            }

            set {
                mName = value;
                Modified = true;
            }
        }

        public string Value {
            get {
                return mValue;
            }

            set {
                mValue = value;
                Modified = true;
            }
        }

        /// <summary>
        /// Reads the name token, the '=' and the value: a token, or a quoted string whose
        /// content is taken with its backslash pairs undone. Whitespace before the name is
        /// skipped.
        /// </summary>
        public override void Parse() {
            mIsModified = false;
            mName = "";
            mValue = "";

            byte[] buf = mString.Data;
            int offset = mString.Offset;
            MimeTokenizer tokenizer = new MimeTokenizer(buf, offset, offset + mString.Length);
            if (tokenizer.ParseNext() != MimeTokenizer.TOKEN) {
                return;
            }
            mName = mString.Substring(tokenizer.TokenBegin - offset, tokenizer.TokenEnd - tokenizer.TokenBegin).ToString();

            if (tokenizer.ParseNext() != MimeTokenizer.SPECIAL || buf[tokenizer.TokenBegin] != (byte)'=') {
                return;
            }
            int t = tokenizer.ParseNext();
            int b = tokenizer.TokenBegin;
            int e = tokenizer.TokenEnd;
            if (t == MimeTokenizer.TOKEN) {
                mValue = mString.Substring(b - offset, e - b).ToString();
            } else if (t == MimeTokenizer.QUOTED_STRING) {
                ByteStringBuilder value = new ByteStringBuilder(e - b);
                Rfc822Tokenizer.AppendDelimited(value, buf, b, e, true);
                mValue = value.ToString();
            }
        }

        /// <summary>
        /// Writes "name=value", with the value in double quotes when it is empty or holds a
        /// space, a control byte or a tspecial.
        /// </summary>
        public override void Assemble() {
            if (mIsModified) {
                ByteStringBuilder b = new ByteStringBuilder();
                b.Append(mName);
                b.Append((byte)'=');
                b.Append(Rfc822Tokenizer.QuoteIfNecessary(new ByteString(mValue), MimeTokenizer.TSPECIALS, false));
                mString = b.ToByteString();
                mIsModified = false;
            }
        }

        private string mName;
        private string mValue;
    }
}
