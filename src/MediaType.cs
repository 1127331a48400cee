using System;
using Elnovik.IO;

namespace Elnovik.Mime {
    /// <remarks>
    /// <para>
    /// Represents the MIME media type.  The Content-Type field in the MIME entity header
    /// has this type.  Although the primary object of this class is the Content-Type field,
    /// this class could be used standalone.
    /// </para>
    /// <para>
    /// The primary type is a string, and can also be read and written as an MType
    /// enumeration value: Text, Image, Video, Audio, Application, Message, Multipart,
    /// or Model.  Other type strings map to MType.Unknown.
    /// </para>
    /// <para>
    /// The subtype consists of free-form text.  There are IANA recognized
    /// subtype strings, such as "html", "plain", "xml", "mpeg4-generic" (for RFC 3640),
    /// and many others.
    /// </para>
    /// <para>
    /// A parameter list is allowed following the main media type and subtype.  While vendors
    /// are free to add additional parameters as they wish, there are indeed well known
    /// parameters, such as name, indicating the file name, boundary, used in composite
    /// types such as Multipart or Message, and charset.
    /// </para>
    /// </remarks>
    public class MediaType : FieldBody {
        /// <summary>
        /// Ten slots are made at the start; _insertParameterAt doubles the array when it is full.
        /// </summary>
        public MediaType() {
            mType = "";
            mSubtype = "";
            mTypeEnum = MType.Null;
            mBoundary = "";
            mName = "";
            mCharset = "";
            mNumParameters = 0;

            // Make a few holding slots for parameters.
            //
            mParameters = new Parameter[10];
        }

        public MediaType(MediaType other) : base(other) {
            mType = other.mType;
            mSubtype = other.mSubtype;
            mTypeEnum = other.mTypeEnum;
            mBoundary = other.mBoundary;
            mName = other.mName;
            mCharset = other.mCharset;
            // The count starts at zero, because _copyParameters adds deep clones through
            // _addParameter, and that sets the parent of each clone to this object.
            mNumParameters = 0;

            // Make a few holding slots for parameters.
            //
            mParameters = new Parameter[10];

            // Copy the parameters.
            //
            _copyParameters(other);
        }

        public MediaType(ByteString bstr) : base(bstr) {
            mType = "";
            mSubtype = "";
            mTypeEnum = MType.Null;
            mBoundary = "";
            mName = "";
            mCharset = "";
            mNumParameters = 0;

            // Make a few holding slots for parameters.
            //
            mParameters = new Parameter[10];
        }

        public override Object Clone() {
            return new MediaType(this);
        }

        public string Type {
            get {
                return mType;
            }

            set {
                mType = value;
                mTypeEnum = MType.Null;
                Modified = true;
            }
        }

        public string Subtype {
            get {
                return mSubtype;
            }

            set {
                mSubtype = value;
                Modified = true;
            }
        }

        public MType TypeAsEnum() {
            if (mTypeEnum == MType.Null) {
                TypeStrToEnum();
            }

            return mTypeEnum;
        }

        public void TypeFromEnum(MType type) {
            mTypeEnum = type;
            TypeEnumToStr();
            Modified = true;
        }

        /// <summary>
        /// The parameter list has priority over the cached field. The first parameter whose name
        /// matches, ignoring case, replaces mBoundary on each read.
        /// </summary>
        public string Boundary {
            get {
                // If current parameter list has something, use it.
                //
                for (int i = 0; i < mNumParameters; i++) {
                    Parameter param = mParameters[i];
                    if (string.Compare(param.Name, "boundary", true) == 0) {
                        mBoundary = param.Value;
                        break;
                    }
                }

                return mBoundary;
            }

            set {

                // Always maintain the updated string.
                //
                mBoundary = value;

                // Update existing parameter.  If it doesn't exist,
                // add it to the parameter list.
                //
                bool added = false;
                for (int i = 0; i < mNumParameters; i++) {
                    Parameter param = mParameters[i];
                    if (string.Compare(param.Name, "boundary", true) == 0) {
                        // Only the first parameter whose name matches is updated; any duplicates
                        // keep their old values.
                        param.Value = mBoundary;
                        added = true;
                        break;
                    }
                }

                if (!added) {
                    Parameter param = new Parameter();
                    param.Name = "boundary";
                    param.Value = value;
                    param.Assemble();
                    // AddParameter sets Modified. Changing an existing parameter's Value marks
                    // it modified, and that travels to this media type, so Assemble rebuilds the
                    // header in both cases.
                    AddParameter(param);
                }
            }
        }

        /// <summary>
        /// Obtains the boundary to use when building up multipart stuff,
        /// generating boundary strings that are more or less unique.
        /// 'level' should represent how deep the boundary generator has
        /// gone so far, so that boundaries are different in such a case.
        /// The value is used to set Boundary.
        /// </summary>
        /// <param name="level">Level representing how deep the boundary generator has gone.</param>
        /// <returns>The next boundary string.</returns>
        public string CreateBoundary(int level) {
            // Everything should be relatively unique.  Actually, there's
            // a risk of the boundary appearing in a message already...
            // but...then we've got the level, which could be nice.
            //
            System.Text.StringBuilder s = new System.Text.StringBuilder(80);
            s.Append("------------Boundary-");
            s.Append(BOUNDARY_CHARS[(level / 10) % 10]);
            s.Append(BOUNDARY_CHARS[(level / 1) % 10]);
            s.Append('=');
            s.Append('_');

            // Get the current time in milliseconds.  This changes slowly.
            // Thus, the time and our counter should keep us to unique results.
            //
            long t = System.DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond -
                System.DateTime.UnixEpoch.Ticks / TimeSpan.TicksPerMillisecond;
            int r = (int)(t & 0x7fffffff);
            s.Append(BOUNDARY_CHARS[r % BOUNDARY_CHARS.Length]);
            r = r / BOUNDARY_CHARS.Length;
            s.Append(BOUNDARY_CHARS[r % BOUNDARY_CHARS.Length]);
            r = r / BOUNDARY_CHARS.Length;
            s.Append(BOUNDARY_CHARS[r % BOUNDARY_CHARS.Length]);
            r = r / BOUNDARY_CHARS.Length;
            s.Append(BOUNDARY_CHARS[r % BOUNDARY_CHARS.Length]);

            // The Interlocked counter gives each call in this process its own seed, so two
            // boundaries made in the same millisecond still differ.
            r = (int)NextCounter() + 444444444;
            System.Random rn = new System.Random(r);

            for (int i = 0; i < 4; i++) {
                r = rn.Next() & 0x7fffffff;

                s.Append(BOUNDARY_CHARS[r % BOUNDARY_CHARS.Length]);
                // The shift is 6 bits but the modulus is 36, so the four characters taken from one
                // random value are not independent digits.
                r >>= 6;
                s.Append(BOUNDARY_CHARS[r % BOUNDARY_CHARS.Length]);
                r >>= 6;
                s.Append(BOUNDARY_CHARS[r % BOUNDARY_CHARS.Length]);
                r >>= 6;
                s.Append(BOUNDARY_CHARS[r % BOUNDARY_CHARS.Length]);
            }
            Boundary = s.ToString();
            return Boundary;
        }

        public string Name {
            get {
                // If current parameter list has something, use it.
                //
                for (int i = 0; i < mNumParameters; i++) {
                    Parameter param = mParameters[i];
                    if (string.Compare(param.Name, "name", true) == 0) {
                        mName = param.Value;
                        break;
                    }
                }

                return mName;
            }

            set {
                // Always maintain the updated string.
                //
                mName = value;

                // Update existing parameter.  If it doesn't exist,
                // add it to the parameter list.
                //
                bool added = false;
                for (int i = 0; i < mNumParameters; i++) {
                    Parameter param = mParameters[i];
                    if (string.Compare(param.Name, "name", true) == 0) {
                        param.Value = mName;
                        added = true;
                        break;
                    }
                }
                
                if (!added) {
                    Parameter param = new Parameter();
                    param.Name = "name";
                    param.Value = value;
                    param.Assemble();
                    AddParameter(param);
                }
            }
        }

        public string Charset {
            get {
                // If current parameter list has something, use it.
                //
                for (int i = 0; i < mNumParameters; i++) {
                    Parameter param = mParameters[i];
                    if (string.Compare(param.Name, "charset", true) == 0) {
                        mCharset = param.Value;
                        break;
                    }
                }

                return mCharset;
            }

            set {
                // Always maintain the updated string.
                //
                mCharset = value;

                // Update existing parameter.  If it doesn't exist,
                // add it to the parameter list.
                //
                bool added = false;
                for (int i = 0; i < mNumParameters; i++) {
                    Parameter param = mParameters[i];
                    if (string.Compare(param.Name, "charset", true) == 0) {
                        param.Value = mCharset;
                        added = true;
                        break;
                    }
                }
                
                if (!added) {
                    Parameter param = new Parameter();
                    param.Name = "charset";
                    param.Value = value;
                    param.Assemble();
                    AddParameter(param);
                }
            }
        }

        /// <summary>
        /// Parsing needs a type token, then '/', then a subtype token. If any of these is missing,
        /// parsing stops and the fields read so far stay as they are; parameters are read only
        /// after a full type and subtype.
        /// </summary>
        public override void Parse() {
            mIsModified = false;
            mType = "";
            mSubtype = "";
            mTypeEnum = MType.Null;
            mBoundary = "";
            mName = "";
            mCharset = "";
            _deleteAllParameters();

            if (mString.Length > 0) {
                byte[] buf = mString.Data;
                int offset = mString.Offset;
                int len = mString.Length;
                MimeTokenizer tokenizer = new MimeTokenizer(buf, offset, offset + len);

                // Try parsing the type.
                //
                int t = tokenizer.ParseNext();
                if (t == MimeTokenizer.TOKEN) {
                    int b = tokenizer.TokenBegin;
                    int e = tokenizer.TokenEnd;
                    mType = mString.Substring(b - offset, e - b).ToString();

                    // Next token is a slash followed by the subtype.
                    //
                    t = tokenizer.ParseNext();
                    b = tokenizer.TokenBegin;

                    if (tokenizer.TokenType == MimeTokenizer.SPECIAL &&
                        buf[b] == (byte)'/') {
                        t = tokenizer.ParseNext();
                        if (t == MimeTokenizer.TOKEN) {
                            b = tokenizer.TokenBegin;
                            e = tokenizer.TokenEnd;
                            mSubtype = mString.Substring(b - offset, e - b).ToString();

                            // Go on and try to parse parameters.
                            //
                            ParseParameters(buf, offset, tokenizer);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parameters are written as "; " plus each parameter's own text, for example "text/plain;
        /// charset=us-ascii".
        /// </summary>
        public override void Assemble() {
            if (mIsModified) {
                mString = ByteString.Empty;
                mText = null;

                ByteStringBuilder b = new ByteStringBuilder();
                b.Append(mType);
                b.Append((byte)'/');
                b.Append(mSubtype);
                for (int i = 0; i < mNumParameters; i++) {
                    Parameter param = mParameters[i];
                    param.Assemble();
                    b.Append((byte)';');
                    b.Append((byte)' ');
                    b.Append(param.String);
                }

                mText = b.ToByteString();
                mString = mText;
                MaybeFold();
                mIsModified = false;
            }
        }

        /// <remarks>
        /// For improved parsing, use the parameter related
        /// member functions instead of getting the direct access
        /// of parameters.
        /// </remarks>
        public int NumParameters {
            get {
                return mNumParameters;
            }
        }
        
        /// <remarks>
        /// For improved parsing, use the parameter related
        /// member functions instead of getting the direct access
        /// of parameters.
        /// </remarks>
        public void AddParameter(Parameter param) {
            if (param != null) {
                _addParameter(param);
                Modified = true;
            }
        }

        /// <remarks>
        /// For improved parsing, use the parameter related
        /// member functions instead of getting the direct access
        /// of parameters.
        /// </remarks>
        public void DeleteAllParameters() {
            _deleteAllParameters();
            Modified = true;
        }

        /// <remarks>
        /// For improved parsing, use the parameter related
        /// member functions instead of getting the direct access
        /// of parameters.
        /// </remarks>
        public Parameter ParameterAt(int index) {
            if (index < 0 || mNumParameters <= index) {
                throw new ArgumentOutOfRangeException();
            }

            return mParameters[index];
        }
        
        /// <remarks>
        /// For improved parsing, use the parameter related
        /// member functions instead of getting the direct access
        /// of parameters.
        /// </remarks>
        public void InsertParameterAt(int index, Parameter param) {
            if (param != null) {
                _insertParameterAt(index, param);
                Modified = true;
            }
        }
        
        /// <remarks>
        /// For improved parsing, use the parameter related
        /// member functions instead of getting the direct access
        /// of parameters.
        /// </remarks>
        public Parameter RemoveParameterAt(int index) {
            Parameter param = _removeParameterAt(index);
            Modified = true;
            return param;
        }

        /// <summary>
        /// Each parameter is taken from just after the ';' to the end of its value, so its text
        /// includes any whitespace before the name. The first token that does not fit ends the list
        /// without an error.
        /// </summary>
        private void ParseParameters(byte[] buf, int offset, MimeTokenizer tokenizer) {
            // while there's a semi-colon, keep parsing.
            while (true) {
                int t = tokenizer.ParseNext();
                int b = tokenizer.TokenBegin;
                int e = tokenizer.TokenEnd;
                if (t != MimeTokenizer.SPECIAL || buf[b] != (byte)';') {
                    break;
                }

                // Name should follow.  The name is a mime-token.
                //
                int paramBegin = e;  // Save the beginning.
                t = tokenizer.ParseNext();
                b = tokenizer.TokenBegin;
                e = tokenizer.TokenEnd;
                if (t != MimeTokenizer.TOKEN) {
                    break;
                }

                // Next should be the equal sign.
                //
                t = tokenizer.ParseNext();
                b = tokenizer.TokenBegin;
                if (t != MimeTokenizer.SPECIAL || buf[b] != (byte)'=') {
                    break;
                }

                // Value can be a mime-token or a quoted-string.
                //
                t = tokenizer.ParseNext();
                b = tokenizer.TokenBegin;
                e = tokenizer.TokenEnd;
                if (t != MimeTokenizer.TOKEN &&
                    t != MimeTokenizer.QUOTED_STRING) {
                    break;
                }

                // We have one parameter...the semicolon separates.
                //
                ByteString param = mString.Substring(paramBegin - offset, e - paramBegin);
                Parameter parameter = new Parameter(param);
                _addParameter(parameter);
                parameter.Parse();
                // We have an additional parameter...now we will loop and
                // try to see if it is the end or if there is more.  If
                // there seems to be something wrong, we will just abort
                // here, and not complain or worry about it.
                //
            }
        }

        private void _addParameter(Parameter param) {
            _insertParameterAt(mNumParameters, param);
        }

        private void _insertParameterAt(int index, Parameter param) {
            // Index may equal the count, which means appending.
            if (index < 0 || mNumParameters < index) {
                throw new ArgumentOutOfRangeException();
            }

            if (mNumParameters == mParameters.Length) {
                int len = 2 * mParameters.Length;
                // This guards against an empty array, where doubling would give zero.
                if (len == 0) {
                    len = 10;
                }
                Parameter[] tmp = new Parameter[len];
                Array.Copy(mParameters, 0, tmp, 0, mNumParameters);
                mParameters = tmp;
            }

            Array.Copy(mParameters, index, mParameters, index + 1,  mNumParameters - index);
            mParameters[index] = param;
            mNumParameters++;
            param.Parent = this;
        }

        private Parameter _removeParameterAt(int index) {
            if (index < 0 || mNumParameters <= index) {
                throw new ArgumentOutOfRangeException();
            }

            Parameter param = mParameters[index];
            param.Parent = null;
            
            // The array is shifted left and the freed last slot is set to null, so the removed
            // reference is not kept in the array.
            Array.Copy(mParameters, index + 1, mParameters, index, mNumParameters - index - 1);
            mNumParameters--;
            mParameters[mNumParameters] = null;

            return param;
        }

        /// <summary>
        /// This resets the count and nulls the slots without clearing each Parent, unlike
        /// _removeParameterAt.
        /// </summary>
        private void _deleteAllParameters() {
            for (int i = 0; i < mNumParameters; i++) {
                mParameters[i] = null;
            }
            mNumParameters = 0;
        }

        private void _copyParameters(MediaType type) {
            int numParams = type.NumParameters;
            for (int i = 0; i < numParams; i++) {
                Parameter p = (Parameter)type.ParameterAt(i).Clone();
                _addParameter(p);
            }
        }

        private void TypeStrToEnum() {
            mTypeEnum = MType.Unknown;
            if (mType.Length > 0) {
                // Test the first character (ignoring case) to identify
                // which one it might be.
                //
                int ch = mType[0] | 32;
                switch(ch) {
                case 'u':
                   break;
                case 'm':
                    if (string.Compare(mType, "message", true) == 0) {
                        mTypeEnum = MType.Message;
                    }
                    else if (string.Compare(mType, "multipart", true) == 0) {
                        mTypeEnum = MType.Multipart;
                    }
                    else if (string.Compare(mType, "model", true) == 0) {
                        mTypeEnum = MType.Model;
                    }
                    break;

                case 't':
                    if (string.Compare(mType, "text", true) == 0) {
                        mTypeEnum = MType.Text;
                    }
                    break;
                case 'i':
                    if (string.Compare(mType, "image", true) == 0) {
                        mTypeEnum = MType.Image;
                    }
                    break;
                case 'a':
                    if (string.Compare(mType, "application", true) == 0) {
                        mTypeEnum = MType.Application;
                    }
                    else if (string.Compare(mType, "audio", true) == 0) {
                        mTypeEnum = MType.Audio;
                    }
                    break;
                case 'v':
                    if (string.Compare(mType, "video", true) == 0) {
                        mTypeEnum = MType.Video;
                    }
                    break;
                }
            }
            else if (mType.Length == 0) {
                mTypeEnum = MType.Null;
            }
        }

        private void TypeEnumToStr() {
            switch (mTypeEnum) {
            // Null and Unknown both give an empty type string.
            case MType.Null:
            case MType.Unknown:
                mType = "";
                break;
            case MType.Text:
                mType = "text";
                break;
            case MType.Image:
                mType = "image";
                break;
            case MType.Audio:
                mType = "audio";
                break;
            case MType.Video:
                mType = "video";
                break;
            case MType.Application:
                mType = "application";
                break;
            case MType.Message:
                mType = "message";
                break;
            case MType.Multipart:
                mType = "multipart";
                break;
            case MType.Model:
                mType = "model";
                break;
            }
        }

        private static long sCounter = 0;
        private static long NextCounter() {
            return System.Threading.Interlocked.Increment(ref sCounter);
        } // NextCounter

        private static readonly char[] BOUNDARY_CHARS = {
            '0', '1', '2', '3', '4', '5', '6', '7', '8', '9',
            'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J',
            'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T',
            'U', 'V', 'W', 'X', 'Y', 'Z'
        };

        private string mType;
        private string mSubtype;
        private MType mTypeEnum;
        private string mBoundary;
        private string mName;
        private string mCharset;
        private int mNumParameters;
        private Parameter[] mParameters;
    }
}
