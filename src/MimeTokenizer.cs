namespace Elnovik.Mime {
    /// <summary>
    /// Splits a Content-Type body into RFC 2045 tokens: tokens, tspecials and quoted strings.
    /// Whitespace and comments between tokens are skipped.
    /// </summary>
    internal class MimeTokenizer : Rfc822Tokenizer {
        /// <summary>A run of bytes that are no space, no control byte and no tspecial.</summary>
        public const int TOKEN = ATOM;

        /// <summary>
        /// The tspecials of RFC 2045.
        /// </summary>
        internal const string TSPECIALS = "()<>@,;:\\\"/[]?=";

        public MimeTokenizer(byte[] buf, int begin, int end)
            : base(buf, begin, end, TSPECIALS, "\"(") {
            mTokenType = EOF;
        }

        /// <summary>
        /// Gets the type that ParseNext last returned.
        /// </summary>
        public int TokenType {
            get {
                return mTokenType;
            }
        }

        /// <summary>
        /// Reads the next token that is not a comment.
        /// </summary>
        /// <returns>The token's type; EOF at the end.</returns>
        public override int ParseNext() {
            do {
                mTokenType = base.ParseNext();
            } while (mTokenType == COMMENT);
            return mTokenType;
        }

        private int mTokenType;
    }
}
