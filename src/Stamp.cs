using System;
using Elnovik.IO;

namespace Elnovik.Mime
{
    /// <summary>
    /// Represents a stamp. Stamps are produced by MTA. An example is :
    ///      from mX2/ms07360; Tue, 26 Jan 1999 15:31:46 -0500 (EST)
    /// </summary>
    public class Stamp : FieldBody
    {
		/// <summary>
		/// Constant byte array.
		/// </summary>
		private static readonly byte[] FROM;
		/// <summary>
		/// Constant byte array.
		/// </summary>
		private static readonly byte[] BY;
		/// <summary>
		/// Constant byte array.
		/// </summary>
		private static readonly byte[] VIA;
		/// <summary>
		/// Constant byte array.
		/// </summary>
		private static readonly byte[] WITH;
		/// <summary>
		/// Constant byte array.
		/// </summary>
		private static readonly byte[] ID;
		/// <summary>
		/// Constant byte array.
		/// </summary>
		private static readonly byte[] FOR;
		
		/// <summary>
		/// The from part.
		/// </summary>
		private string mFrom;
		/// <summary>
		/// The by part.
		/// </summary>
		private string mBy;
		/// <summary>
		/// The via part.
		/// </summary>
		private string mVia;
		/// <summary>
		/// The with part.
		/// </summary>
		private string mWith;
		/// <summary>
		/// The id part.
		/// </summary>
		private string mId;
		/// <summary>
		/// The for part.
		/// </summary>
		private string mFor;
		/// <summary>
		/// The date after the last semicolon.
		/// </summary>
		private DateTime mDate;

        /// <summary>
        /// Construct an empty stamp.
        /// </summary>
        public Stamp() : base()
        {
			mFrom = "";
			mBy = "";
			mVia = "";
			mWith = "";
			mId = "";
			mFor = "";
			mDate = new DateTime();
			mDate.Parent = this;
        }

		/// <summary>
		/// Copy constructor.
		/// </summary>
		/// <param name="other"></param>
		public Stamp(Stamp other) : base(other)
		{
			// Strings are immutable, so sharing them with the other stamp is enough. The date is a
			// mutable object, so it is copied and re-parented to this stamp.
			mFrom = other.mFrom;
			mBy = other.mBy;
			mVia = other.mVia;
			mWith = other.mWith;
			mId = other.mId;
			mFor = other.mFor;
			mDate = new DateTime(other.mDate);
			mDate.Parent = this;
		}

		/// <summary>
		/// Create a new stamp from the given string.
		/// </summary>
		/// <param name="bstr"></param>
		public Stamp(ByteString bstr) : base(bstr)
		{
			// Only the raw text is stored here. The fields stay empty until Parse is called.
			mFrom = "";
			mBy = "";
			mVia = "";
			mWith = "";
			mId = "";
			mFor = "";
			mDate = new DateTime();
			mDate.Parent = this;
		}

		/// <summary>
		/// Clone this stamp.
		/// </summary>
		/// <returns></returns>
		public override object Clone()
		{
			return new Stamp(this);
		}

		/// <summary>
		/// Parse.
		/// </summary>
		public override void Parse()
		{
			// grab each part and spit out into strings.
			// in the end, these strings can be assembled to construct a new stamp.
			mFrom = "";
			// Every part is reset first so fields from an earlier parse do not survive when the
			// new text lacks that keyword.
			mBy = "";
			mVia = "";
			mWith = "";
			mId = "";
			mFor = "";
			// A fresh date is created with its parent set, so a body without a semicolon leaves a
			// default date rather than the previous one.
			mDate = new DateTime();
			mDate.Parent = this;
			
			// we will have a current string which accumulates chars until we exhaust them all.

			// everything between the semicolon and the end should be the date.

			// the string should look like this:
			// tokens <date> 
			byte[] buf = mString.Data;
			int offset = mString.Offset;
			int limit = offset + mString.Length;

			// find the semicolon, work backwards.
			// we are currently working with the header contents, no colon.
			int pos = limit;
			int semi = limit;
			// Scans backwards so the last semicolon is taken as the date separator; any earlier
			// semicolon stays inside the tokens. With no semicolon, semi stays at limit, the whole
			// body is read as tokens, and the date keeps its default value.
			for (pos--; pos >= offset; pos--)
			{
				if (buf[pos] == (byte)';')
				{
					semi = pos;
					break;
				}
			}
			// assign date, since we found a semi.
			if (semi < limit)
			{
				pos = semi + 1;
				pos = TextUtil.SkipWhiteSpace(buf, pos, limit);
				int start = pos;
				int len = limit - start;
				// Substring takes an offset relative to the ByteString, so the absolute buffer
				// index is converted back by subtracting offset.
				ByteString datestr = mString.Substring(start - offset, len);
				datestr = datestr.Trim();
				mDate.PutString(datestr);
				mDate.Parse();
			}
			
			// The states are 0 before any keyword, then 1 from, 2 by, 3 via, 4 with, 5 id and 6
			// for. Each state only recognises keywords that come later in this order, so a keyword
			// out of order is kept as plain text in the current part. For example, in "by x from
			// y" the By part becomes "x from y".
			int state = 0;
			ByteStringBuilder sb = new ByteStringBuilder();
			for (pos = offset; pos < semi; )
			{
				pos = TextUtil.SkipWhiteSpace(buf, pos, semi);
				if (pos >= semi)
				{
					// no... we done.
					break;
				}
				// sitting at the head of a comment or token.
				int cur = pos;
				int end = cur;
				// A parenthesised comment is taken whole, spaces included, and is appended to the
				// current part like any token. In "from a (b c) by d", From becomes "a (b c)".
				if (buf[pos] == '(')
				{
					// comment.
					pos = TextUtil.SkipComment(buf, pos, semi);
					// sitting at the end of the comment
					end = pos;
				}
				else
				{
					// token.
					pos = TextUtil.SkipNonWhiteSpace(buf, pos, semi);
					// sitting after end of token
					end = pos;
				}
				
				// Tokens are never empty here because whitespace was skipped and cur is below
				// semi, but the check also holds if a skip routine returns without moving.
				int len = end - cur;
				// only bother if there's a length.
				if (len > 0)
				{
					switch (state)
					{
						// nothing found.
						case (0):
							// check for starting text... from,by,via,with,id,for
							if (0 == ByteString.strcasecmp(buf, cur, len, FROM, 0, FROM.Length))
							{
								state = 1;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, BY, 0, BY.Length))
							{
								state = 2;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, VIA, 0, VIA.Length))
							{
								state = 3;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, WITH, 0, WITH.Length))
							{
								state = 4;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, ID, 0, ID.Length))
							{
								state = 5;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, FOR, 0, FOR.Length))
							{
								state = 6;
							}
							break;
							// from
						case (1):
							if (0 == ByteString.strcasecmp(buf, cur, len, BY, 0, BY.Length))
							{
								// new state
								mFrom = sb.ToString();
								sb = new ByteStringBuilder();
								state = 2;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, VIA, 0, VIA.Length))
							{
								// new state
								mFrom = sb.ToString();
								sb = new ByteStringBuilder();
								state = 3;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, WITH, 0, WITH.Length))
							{
								// new state
								mFrom = sb.ToString();
								sb = new ByteStringBuilder();
								state = 4;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, ID, 0, ID.Length))
							{
								// new state
								mFrom = sb.ToString();
								sb = new ByteStringBuilder();
								state = 5;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, FOR, 0, FOR.Length))
							{
								// new state
								mFrom = sb.ToString();
								sb = new ByteStringBuilder();
								state = 6;
							}
							else
							{
								// more stuff...
								if (sb.Length > 0)
								{
									sb.Append((byte)' ');
								}
								sb.Append(buf, cur, len);
							}
							break;
						case (2):
							// wait for other items
							if (0 == ByteString.strcasecmp(buf, cur, len, VIA, 0, VIA.Length))
							{
								mBy = sb.ToString();
								sb = new ByteStringBuilder();
								state = 3;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, WITH, 0, WITH.Length))
							{
								mBy = sb.ToString();
								sb = new ByteStringBuilder();
								state = 4;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, ID, 0, ID.Length))
							{
								mBy = sb.ToString();
								sb = new ByteStringBuilder();
								state = 5;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, FOR, 0, FOR.Length))
							{
								mBy = sb.ToString();
								sb = new ByteStringBuilder();
								state = 6;
							}
							else
							{
								// more stuff...
								if (sb.Length > 0)
								{
									sb.Append((byte)' ');
								}
								sb.Append(buf, cur, len);
							}
							break;
						case (3):
							// wait for other items
							if (0 == ByteString.strcasecmp(buf, cur, len, WITH, 0, WITH.Length))
							{
								mVia = sb.ToString();
								sb = new ByteStringBuilder();
								state = 4;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, ID, 0, ID.Length))
							{
								mVia = sb.ToString();
								sb = new ByteStringBuilder();
								state = 5;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, FOR, 0, FOR.Length))
							{
								mVia = sb.ToString();
								sb = new ByteStringBuilder();
								state = 6;
							}
							else
							{
								// more stuff...
								if (sb.Length > 0)
								{
									sb.Append((byte)' ');
								}
								sb.Append(buf, cur, len);
							}
							break;
						case (4):
							// wait for other items
							if (0 == ByteString.strcasecmp(buf, cur, len, ID, 0, ID.Length))
							{
								mWith = sb.ToString();
								sb = new ByteStringBuilder();
								state = 5;
							}
							else if (0 == ByteString.strcasecmp(buf, cur, len, FOR, 0, FOR.Length))
							{
								mWith = sb.ToString();
								sb = new ByteStringBuilder();
								state = 6;
							}
							else
							{
								// more stuff...
								if (sb.Length > 0)
								{
									sb.Append((byte)' ');
								}
								sb.Append(buf, cur, len);
							}
							break;
						case (5):
							// wait for other items
							if (0 == ByteString.strcasecmp(buf, cur, len, FOR, 0, FOR.Length))
							{
								mId = sb.ToString();
								sb = new ByteStringBuilder();
								state = 6;
							}
							else
							{
								// more stuff...
								if (sb.Length > 0)
								{
									sb.Append((byte)' ');
								}
								sb.Append(buf, cur, len);
							}
							break;
						// Once in the for state, no keyword ends it, and every remaining token
						// before the semicolon belongs to For.
						case (6):
							// assign to for.
							// everything built up until end.
							if (sb.Length > 0)
							{
								sb.Append((byte)' ');
							}
							sb.Append(buf, cur, len);
							break;
					}
				}
			}
			
			// do an assignment based on the leftovers.
			switch (state)
			{
				case (1):
					mFrom = sb.ToString();
					break;
				case (2):
					mBy = sb.ToString();
					break;
				case (3):
					mVia = sb.ToString();
					break;
				case (4):
					mWith = sb.ToString();
					break;
				case (5):
					mId = sb.ToString();
					break;
				case (6):
					mFor = sb.ToString();
					break;
			}
		}

		/// <summary>
		/// Assemble the string.
		/// </summary>
		public override void Assemble()
		{
			// Rebuilding happens only after a property change. Otherwise the parsed text is left
			// exactly as it was.
			if (mIsModified)
			{
				mString = ByteString.Empty;
				mText = null;
				
				ByteStringBuilder sb = new ByteStringBuilder();
				// assemble the date here.
				// this is definitely required.
				mDate.Assemble();
			
				// Parts are always written in the fixed order from, by, via, with, id, for, each
				// as its keyword followed by one space and its value. Empty parts are left out
				// entirely.
				if (mFrom.Length > 0)
				{
					sb.Append("from");
					sb.Append((byte)' ');
					sb.Append(mFrom);
				}
				if (mBy.Length > 0)
				{
					if (sb.Length > 0)
					{
						sb.Append((byte)' ');
					}
					sb.Append("by");
					sb.Append((byte)' ');
					sb.Append(mBy);
				}
				if (mVia.Length > 0)
				{
					if (sb.Length > 0)
					{
						sb.Append((byte)' ');
					}
					sb.Append("via");
					sb.Append((byte)' ');
					sb.Append(mVia);
				}
				if (mWith.Length > 0)
				{
					if (sb.Length > 0)
					{
						sb.Append((byte)' ');
					}
					sb.Append("with");
					sb.Append((byte)' ');
					sb.Append(mWith);
				}
				if (mId.Length > 0)
				{
					if (sb.Length > 0)
					{
						sb.Append((byte)' ');
					}
					sb.Append("id");
					sb.Append((byte)' ');
					sb.Append(mId);
				}
				if (mFor.Length > 0)
				{
					if (sb.Length > 0)
					{
						sb.Append((byte)' ');
					}
					sb.Append("for");
					sb.Append((byte)' ');
					sb.Append(mFor);
				}
				
				// The "; " and the date are appended even when every part is empty, so a bare
				// stamp assembles to "; " followed by the date text.
				sb.Append((byte)';');
				sb.Append((byte)' ');
				sb.Append(mDate.String);
				
				mText = sb.ToByteString();
				mString = mText;
				
				// Folding runs after mString is set, since it works on the assembled text.
				MaybeFold();
				
				mIsModified = false;
			}
		}

		/// <summary>
		/// The from attribute.
		/// </summary>
		public string From
		{
			get { return mFrom; }
			// Each setter marks the stamp modified so the next Assemble rebuilds the text from the
			// parts.
			set { mFrom = value; Modified = true; }
		}

		/// <summary>
		/// The by attribute.
		/// </summary>
		public string By
		{
			get { return mBy; }
			set { mBy = value; Modified = true; }
		}

		/// <summary>
		/// The via attribute.
		/// </summary>
		public string Via
		{
			get { return mVia; }
			set { mVia = value; Modified = true; }
		}

		/// <summary>
		/// The with attribute.
		/// </summary>
		public string With
		{
			get { return mWith; }
			set { mWith = value; Modified = true; }
		}

		/// <summary>
		/// The id attribute.
		/// </summary>
		public string Id
		{
			get { return mId; }
			set { mId = value; Modified = true; }
		}

		/// <summary>
		/// The for attribute.
		/// </summary>
		public string For
		{
			get { return mFor; }
			set { mFor = value; Modified = true; }
		}

		/// <summary>
		/// The date for this stamp.
		/// </summary>
		public DateTime Date
		{
			get { return mDate; }
			set { mDate = value; mDate.Parent = this; Modified = true; }
		}

		/// <summary>
		/// Static constructor
		/// </summary>
		static Stamp()
		{
			// These are lowercase ASCII keywords, used only for matching tokens in Parse. Assemble
			// writes its keywords from string literals instead.
			FROM = new byte[] { (byte)'f', (byte)'r', (byte)'o', (byte)'m' };
			BY = new byte[] { (byte)'b',(byte)'y' };
			VIA = new byte[] { (byte)'v', (byte)'i', (byte)'a' };
			WITH = new byte[] { (byte)'w', (byte)'i', (byte)'t',(byte)'h' };
			ID = new byte[] { (byte)'i', (byte)'d' };
			FOR = new byte[] { (byte)'f', (byte)'o', (byte)'r' };
		}
	}
}
