using System;
using System.Text;

using Elnovik.IO;

namespace Elnovik.Mime {
    /// <remarks>
    /// <para>
    /// Represents a mailbox, which identifies a single MIME email address.
    /// A mailbox is either a display name followed by an angle address,
    /// or just a plain address which is composed of a local part,
    /// a domain part, and an optional route part.
    /// </para>
    /// <para>
    /// A mailbox may optionally contain a display name, which can have wide characters.
    /// On the input, the display name is not decoded into Unicode by default, and is left
    /// as text tokens with MIME encoded words.
    /// However, it is possible to use special properties to extract the decoded text
    /// into a Unicode string.  If these are used, the token strings are decoded
    /// according to Charset, and stored internally as a Unicode string.
    /// </para>
    /// <para>
    /// Unlike most other subclasses of Field, this class will actually parse the header
    /// string, and will store the token strings as member variables.
    /// </para>
    /// </remarks>
    public class Mailbox : Address {
        /// <summary>
        /// Every string field starts as "" rather than null, because the getters and Assemble call
        /// Length on them without a null check.
        /// </summary>
        public Mailbox() {
            mEncodedDisplayName = "";
            mDisplayName = "";
            mCharset  = "";
            mRoute = "";
            mLocalPart = "";
            mDomain = "";

            // We will not fold mailboxes.
            //
            FoldingEnabled = false;
        }

        /// <summary>
        /// The copy keeps the decoded display name and charset, so the copy does not decode the
        /// display name again on first read.
        /// </summary>
        public Mailbox(Mailbox other) : base(other) {
            mEncodedDisplayName = other.mEncodedDisplayName;
            mDisplayName = other.mDisplayName;
            mCharset = other.mCharset;
            mRoute = other.mRoute;
            mLocalPart = other.mLocalPart;
            mDomain = other.mDomain;
        }

        /// <summary>
        /// The byte string is only stored here; the fields stay empty until Parse is called.
        /// </summary>
        public Mailbox(ByteString bstr) : base (bstr) {
            mEncodedDisplayName = "";
            mDisplayName = "";
            mCharset = "";
            mRoute = "";
            mLocalPart = "";
            mDomain = "";

            // We will not fold mailboxes.
            //
            FoldingEnabled = false;
        }

        public override Object Clone() {
            return new Mailbox(this);
        }

        /// <summary>
        /// A lenient state machine over RFC 822 tokens. State 0 reads the words before '&lt;' or
        /// '@', 1 follows '&lt;', 2 reads a route, 3 reads the local part inside the brackets, 4
        /// reads the domain, 5 allows only a trailing ',' ';' or comment, 6 is the end and 7 is
        /// dead. Input that is malformed leaves the fields filled only up to where parsing stopped,
        /// and mIsValid stays false unless a local part and a domain were both found.
        /// </summary>
        public override void Parse() {

            // Initialize everything.
            //
            mIsModified = false;
            mIsValid = false;
            mEncodedDisplayName = "";
            mDisplayName = "";
            mCharset = "";
            mRoute = "";
            mLocalPart = "";
            mDomain = "";

            // Unfold the header string, in case it's a folded string from
            // a Bstr.
            //
            mText = FieldBody.Unfold(mString);

            // Parse the header now.  This is a bit tricky.  What we want to do is
            // to parse an angle address if there is one.  Or otherwise just parse
            // a plain address.  Other than this, we don't care, because we're lenient.
            //
            ByteStringBuilder displayName = new ByteStringBuilder();
            // The route stays null unless a '@' comes right after '<', so a null route tells "no
            // route" apart from an empty one.
            ByteStringBuilder route = null;
            ByteStringBuilder localPart = new ByteStringBuilder();
            ByteStringBuilder domain = new ByteStringBuilder();
            // This holds the last comment seen after the domain. It is used as the display name
            // only when the leading words turned out to be the local part of a plain address, as
            // in "a@b (Name)".
            ByteStringBuilder commentDisplayName = null;

            byte[] buf = mText.Data;
            int offset = mText.Offset;
            int limit = offset + mText.Length;
            Rfc822Tokenizer tokenizer = new Rfc822Tokenizer(buf, offset, limit);

            int state = 0;  // Before the beginning.
            int tokenType = tokenizer.ParseNext();
            int tokenOffset = tokenizer.TokenBegin;

            // State 0: Search...look for the left angle bracket or the at sign.
            //
            while(state == 0) {
                switch(tokenType) {
                case Rfc822Tokenizer.SPECIAL:
                    byte ch = buf[tokenOffset];
                    switch(ch) {
                    case (byte)'<':
                        // The words before '<' were the display name, not a local part, so the
                        // local part collected so far is thrown away.
                        localPart = new ByteStringBuilder();
                        state = 1;
                        break;
                    case (byte)'.':
                        displayName.Append(ch);
                        localPart.Append(ch);
                        break;
                    case (byte)'@':
                        // On a plain address the words read so far are kept as the local part, and
                        // the display name is dropped.
                        displayName = null;  // Forget the display name, because it's actually a plain address.
                        state = 4;
                        break;
                    default:
                        state = 7;  // Dead state.
                        break;
                    }
                    break;

                case Rfc822Tokenizer.QUOTED_STRING: {
                    int limitOffset = tokenizer.TokenEnd;
                    if (displayName.Length > 0) {
                        displayName.Append((byte)' ');
                    }
                    // Quoted strings go into the display name through AppendDelimited, but into
                    // the local part raw with their quotes, because a quoted local part must stay
                    // quoted when it is rebuilt.
                    Rfc822Tokenizer.AppendDelimited(displayName, buf, tokenOffset, limitOffset, true);
                    localPart.Append(buf, tokenOffset, limitOffset - tokenOffset);
                    break;
                }

                case Rfc822Tokenizer.ATOM: {
                    int limitOffset = tokenizer.TokenEnd;
                    if (displayName.Length > 0) {
                        displayName.Append((byte)' ');
                    }
                    displayName.Append(buf, tokenOffset, limitOffset - tokenOffset);
                    localPart.Append(buf, tokenOffset, limitOffset - tokenOffset);
                    break;
                }

                case Rfc822Tokenizer.COMMENT:
                    break;

                default:
                    state = 7; // Dead state.
                    break;
                }

                // Get the next token unless we're dead.
                //
                if (state != 7) {
                    // The dead state keeps the current token unread. Every later while loop checks
                    // its own state number, so state 7 falls through all of them and stops the
                    // parse.
                    tokenType = tokenizer.ParseNext();
                    tokenOffset = tokenizer.TokenBegin;
                }
            }

            // State 1: Search...after the left angle bracket.
            //
            while(state == 1) {
                switch(tokenType) {
                case Rfc822Tokenizer.SPECIAL:
                    byte ch = buf[tokenOffset];
                    if (ch == (byte)'@') {

                        // Bingo!  This is indeed an angle-address with a route.
                        //
                        route = new ByteStringBuilder();
                        // The route keeps its leading '@', and Assemble writes it back followed by
                        // ':', as in "<@a,@b:user@host>".
                        route.Append((byte)'@');
                        state = 2;
                        break;
                    }
                    state = 7;  // Error, dead state.
                    break;

                case Rfc822Tokenizer.QUOTED_STRING:
                case Rfc822Tokenizer.ATOM: {
                    int limitOffset = tokenizer.TokenEnd;
                    localPart.Append(buf, tokenOffset, limitOffset - tokenOffset);
                    // The first word after '<' belongs to the local part, so the parser moves on
                    // to state 3 and does not read a route.
                    state = 3;
                    break;
                }

                case Rfc822Tokenizer.COMMENT:
                    break;

                default:
                    state = 7; // Dead state.
                    break;
                }

                // Get the next token unless we're dead.
                //
                if (state != 7) {
                    tokenType = tokenizer.ParseNext();
                    tokenOffset = tokenizer.TokenBegin;
                }
            }

            // State 2: Search...after the at sign after a left angle bracket.
            //
            while(state == 2) {
                switch(tokenType) {
                case Rfc822Tokenizer.SPECIAL:
                    byte ch = buf[tokenOffset];
                    switch(ch) {
                    // The colon ends the route and is not stored, because Assemble adds it back.
                    case (byte)':':
                        state = 3;
                        break;
                    case (byte)',':
                    case (byte)'.':
                    case (byte)'@':
                        route.Append(ch);
                        break;
                    default:
                        state = 7;  // Dead state.
                        break;
                    }
                    break;

                case Rfc822Tokenizer.DOMAIN_LITERAL: {
                    int limitOffset = tokenizer.TokenEnd;
                    route.Append(buf, tokenOffset, limitOffset - tokenOffset);
                    break;
                }

                case Rfc822Tokenizer.ATOM: {
                    int limitOffset = tokenizer.TokenEnd;
                    route.Append(buf, tokenOffset, limitOffset - tokenOffset);
                    break;
                }

                case Rfc822Tokenizer.COMMENT:
                    break;

                default:
                    state = 7;  // Dead state.
                    break;
                }

                // Get the next token unless we're dead.
                //
                if (state != 7) {
                    tokenType = tokenizer.ParseNext();
                    tokenOffset = tokenizer.TokenBegin;
                }
            }

            // State 3: Search...the local part inside the angle brackets,
            //          up to the at sign.
            //
            while(state == 3) {
                switch(tokenType) {
                case Rfc822Tokenizer.SPECIAL:
                    byte ch = buf[tokenOffset];
                    switch(ch) {
                    case (byte)'.':
                        localPart.Append(ch);
                        break;
                    case (byte)'@':
                        state = 4;
                        break;
                    default:
                        state = 7;  // Dead state.
                        break;
                    }
                    break;

                case Rfc822Tokenizer.QUOTED_STRING:
                case Rfc822Tokenizer.ATOM: {
                    int limitOffset = tokenizer.TokenEnd;
                    localPart.Append(buf, tokenOffset, limitOffset - tokenOffset);
                    break;
                }

                case Rfc822Tokenizer.COMMENT:
                    break;

                default:
                    state = 7;  // Dead state.
                    break;
                }

                // Get the next token unless we're dead.
                //
                if (state != 7) {
                    tokenType = tokenizer.ParseNext();
                    tokenOffset = tokenizer.TokenBegin;
                }
            }

            // State 4: Search...the domain after the at sign, until the end.
            //
            while(state == 4) {
                switch(tokenType) {
                case Rfc822Tokenizer.SPECIAL: {
                    byte ch = buf[tokenOffset];
                    switch(ch) {
                    case (byte)',':
                    case (byte)';':
                        state = 5;
                        break;
                    case (byte)'.':
                        domain.Append(ch);
                        break;
                    // '>' ends an angle address, but a stray '>' after a plain address is accepted
                    // here too, because the parser is lenient.
                    case (byte)'>':
                        state = 5;
                        break;
                    default:
                        state = 7;  // Dead state.
                        break;
                    }
                    break;
                }

                case Rfc822Tokenizer.DOMAIN_LITERAL:
                case Rfc822Tokenizer.ATOM: {
                    int limitOffset = tokenizer.TokenEnd;
                    domain.Append(buf, tokenOffset, limitOffset - tokenOffset);
                    break;
                }

                case Rfc822Tokenizer.COMMENT: {
                    int limitOffset = tokenizer.TokenEnd;
                    // A later comment replaces an earlier one, so only the last comment can become
                    // the display name.
                    commentDisplayName = new ByteStringBuilder(limitOffset - tokenOffset);
                    Rfc822Tokenizer.AppendDelimited(commentDisplayName,
                        buf, tokenOffset, limitOffset, true);
                    break;
                }

                // Only state 4 treats the end of input as success. Input that ends in an earlier
                // state leaves the domain empty, and the mailbox is then marked invalid.
                case Rfc822Tokenizer.EOF:
                    state = 5;
                    break;  // If we're at the end, we are OK.
                
                default:
                    state = 7; // Dead state.
                    break;
                }
                // Get the next token unless we're dead.
                //
                if (state != 7) {
                    tokenType = tokenizer.ParseNext();
                    tokenOffset = tokenizer.TokenBegin;
                }
            }

            // State 5: So close...just end.
            //
            while (state == 5) {
                switch(tokenType) {
                case Rfc822Tokenizer.EOF:
                    state = 6;   // Ok...force the end.
                    break;

                case Rfc822Tokenizer.SPECIAL: {
                    byte ch = buf[tokenOffset];
                    if (ch == (byte)',' || ch == (byte)';') {
                        state = 6;   // Ok...force the end.
                        break;
                    }
                    state = 7;    // Dead, spurious token.
                    break;
                }

                case Rfc822Tokenizer.COMMENT: {
                    int limitOffset = tokenizer.TokenEnd;
                    commentDisplayName = new ByteStringBuilder(limitOffset - tokenOffset);
                    Rfc822Tokenizer.AppendDelimited(commentDisplayName,
                        buf, tokenOffset, limitOffset, true);
                    break;
                }

                default:
                    state = 7;   // Dead, spurious token.
                    break;
                }

                // Get the next token if we're continuing.  State == 5.
                //
                if (state == 5) {
                    // This check reads state == 5 rather than state != 7, so that the tokenizer is
                    // not advanced again after state 6 is reached.
                    tokenType = tokenizer.ParseNext();
                    tokenOffset = tokenizer.TokenBegin;
                }
            }

            // We should be in State 6 now.
            //

            if (displayName != null) {
                // An angle address keeps the display name even when it is empty. The comment
                // fallback applies only when the display name was set to null by a plain address.
                mEncodedDisplayName = displayName.ToByteString().ToString();
            }
            else if (commentDisplayName != null) {
                mEncodedDisplayName = commentDisplayName.ToByteString().ToString();
            }

            mLocalPart = localPart.ToByteString().ToString();

            if (route != null) {
                mRoute = route.ToByteString().ToString();
            }

            mDomain = domain.ToByteString().ToString();

            if (mLocalPart.Length > 0 && mDomain.Length > 0) {
                mIsValid = true;
            }
        }

        /// <summary>
        /// Assemble rebuilds only after a change. It always writes the angle form "name
        /// &lt;route:local@domain&gt;", even when the parsed input was a plain address. If the
        /// local part or the domain is empty, nothing is rebuilt, mString stays empty and the
        /// mailbox is marked invalid.
        /// </summary>
        public override void Assemble() {
            if (mIsModified) {
                mIsValid = true;
                mString = ByteString.Empty;
                mText = null;

                if (mLocalPart.Length > 0 && mDomain.Length > 0) {
                    // The encoded display name must already be ASCII, with MIME encoded words. Any
                    // other character becomes '?' under Encoding.ASCII.
                    ByteString encodedDisplayNameByteString =
                        new ByteString(Encoding.ASCII.GetBytes(mEncodedDisplayName));
                    ByteStringBuilder b = new ByteStringBuilder(30);
                    if (encodedDisplayNameByteString.Length > 0) {
                        b.Append(Rfc822Tokenizer.QuoteIfNecessary(encodedDisplayNameByteString));
                        b.Append((byte)' ');
                    }
                    b.Append((byte)'<');
                    if (mRoute.Length > 0) {
                        b.Append(mRoute);
                        b.Append((byte)':');
                    }
                    b.Append(mLocalPart);
                    b.Append((byte)'@');
                    b.Append(mDomain);
                    b.Append((byte)'>');

                    mText = b.ToByteString();
                    mString = mText;

                    MaybeFold();
                    mIsModified = false;
                } else {
                    mIsValid = false;
                }
            }
        }

        public string DisplayName {
            get {
                // An empty string counts as "not decoded yet", so a display name that really is
                // empty is decoded again on every read.
                if (mDisplayName.Length == 0) {
                    _decodeDisplayName();
                }

                return mDisplayName;
            }

            // Text chooses the charset and makes the encoded form, so mEncodedDisplayName and
            // mDisplayName stay in step.
            set {
                Text text = new Text();
                text.UnicodeText = value;
                text.Assemble();
                mEncodedDisplayName = text.String.ToString();

                mDisplayName = text.UnicodeText;
                mCharset = text.Charset;
                Modified = true;
            }
        }

        /// <summary>
        /// Same as the DisplayName setter, but the caller picks the charset.
        /// </summary>
        public void SetDisplayName(string name, string charset) {
            Text text = new Text();
            text.SetUnicodeText(name, charset);
            text.Assemble();
            mEncodedDisplayName = text.String.ToString();

            mDisplayName = text.UnicodeText;
            mCharset = text.Charset;
            Modified = true;
        }

        public string Charset {
            get {
                // Like DisplayName, an empty charset starts a decode, which also fills in
                // mDisplayName.
                if (mCharset.Length == 0) {
                    _decodeDisplayName();
                }

                return mCharset;
            }
        }

        public string EncodedDisplayName {
            get {
                return mEncodedDisplayName;
            }
            set {
                // The decoded fields are cleared so that the next read of DisplayName or Charset
                // decodes the new value again.
                mEncodedDisplayName = value;

                // Clear out the stuff we've decoded.
                //
                mDisplayName = "";
                mCharset = "";
                Modified = true;
            }
        }
        public string Route {
            get {
                return mRoute;
            }
            set {
                mRoute = value;
                Modified = true;
            }
        }

        public string LocalPart {
            get {
                return mLocalPart;
            }
            set {
                mLocalPart = value;
                Modified = true;
            }
        }

        public string Domain {
            get {
                return mDomain;
            }
            set {
                mDomain = value;
                Modified = true;
            }
        }

        /// <summary>
        /// Decoding fills only the cache fields and does not set Modified, so reading a name never
        /// causes the header to be rebuilt.
        /// </summary>
        private void _decodeDisplayName() {
            Text text = new Text(new ByteString(mEncodedDisplayName));
            
            text.Parse();
            mDisplayName = text.UnicodeText;
            mCharset = text.Charset;
        }

        private string mEncodedDisplayName;
        private string mDisplayName;
        private string mCharset;
        private string mRoute;
        private string mLocalPart;
        private string mDomain;
    }
}
