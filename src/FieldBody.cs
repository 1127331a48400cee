namespace Elnovik.Mime
{
	using Elnovik.IO;

	/// <summary>
	/// Represents a Field Body node.
	/// </summary>
	public class FieldBody : Node
	{
		/// <seealso cref="FoldingEnabled"/>
		private bool mIsFoldingEnabled = true;

		/// <summary>
		/// A byte string that represents the field body's unfolded text.
		/// </summary>
		internal ByteString mText = null;

		/// <summary>
		/// Creates an empty Field Body object.
		/// </summary>
		public FieldBody()
		{
			mIsFoldingEnabled = true;
			mText = null;
		}

		/// <summary>
		/// Creates a field body from another field body.
		/// </summary>
		/// <param name="other"></param>
		public FieldBody(FieldBody other)
			: base(other)
		{
			mIsFoldingEnabled = other.mIsFoldingEnabled;
			// The unfolded text is not copied; the clone unfolds its own copy of the raw string
			// when Text is first read.
			mText = null;
		}

		/// <summary>
		/// Constructs a field body by setting its internal
		/// unprocessed byte string.
		/// </summary>
		/// <param name="bstr"></param>
		public FieldBody(ByteString bstr)
			: base(bstr)
		{
			mIsFoldingEnabled = true;
			mText = null;
		}

		/// <summary>
		/// Clones the field body by making a copy of the raw byte string.
		/// </summary>
		/// <returns>A clone of the field body.</returns>
		public override object Clone()
		{
			return new FieldBody(this);
		}

		/// <summary>
		/// Parses the field body. Each field body implements how its parsed.
		/// Clears the field body's internal value mText so that the
		/// Text property unfolds the raw byte string again.
		/// </summary>
		public override void Parse()
		{
			// Dropping the cached text makes the next read of Text unfold the current mString
			// again.
			mText = null;
		}

		/// <summary>
		/// Assembles the field body byte string.
		/// </summary>
		/// <remarks>
		///	Does nothing for a plain field body.
		/// </remarks>
		public override void Assemble()
		{
		}

		/// <summary>
		/// Gets or sets the Field Body's text, which is a byte string
		/// that represents the unprocessed but folded text.
		/// </summary>
		/// <value>
		/// The text.
		/// </value>
		/// <set>
		/// Sets the mText to specified text, sets the text field to be the
		/// folded text, and clears the modify flag.
		///
		/// Sets the mString to be the same as the text field. Setting the
		/// text clears the modified flag indicating that we do not
		/// want to reassemble the field body.'
		/// </set>
		public ByteString Text
		{
			get
			{
				// Lazily cached. Anything that replaces mString directly must also reset mText, or
				// stale text will be returned.
				if (mText == null)
				{
					mText = Unfold(mString);
				}
				return mText;
			}
			set
			{
				mText = value;
				mString = mText;
				// Folding rewrites mString only; mText keeps the unfolded form that the caller
				// passed in.
				MaybeFold();
				// This call must be made after the fold.
				mIsModified = false;
				// The parent still needs to reassemble so that it picks up the new folded string.
				if (mParent != null) mParent.Modified = true;
			}
		}

		/// <summary>
		/// Folds the mString text and places the folded text back in mString.
		/// </summary>
		protected void MaybeFold()
		{
			if (FoldingEnabled)
			{
				int offset = 0;

				// When this body belongs to a Field, the first line already holds the name, a
				// colon and a space. For example, a name of "Subject" gives an offset of 7 + 2 =
				// 9.
				if (mParent != null && mParent is Field)
				{
					Field parent = (Field)mParent;
					offset = parent.FieldName.Length + 2;
				}

				mString = Fold(mString, offset);
			}
		}

		/// <summary>
		/// Gets or sets whether or not to fold long lines--that is, lines that are greater
		/// than 76 characters.
		///
		/// NOTE: You must set FoldingEnabled before you set mText to
		/// have a desired effect.  This is because setting the mText
		/// will fold the text, and turning on folding after the fact will
		/// not cause the mText to be folded.
		/// </summary>
		public bool FoldingEnabled
		{
			get
			{
				return mIsFoldingEnabled;
			}
			set
			{
				mIsFoldingEnabled = value;
			}
		}

		/// <summary>
		///
		/// Folds unfolded text by inserting CRLF before each FWS.
		///
		/// Separates a string into lines where each line does not exceed
		/// 76 ascii characters. Each line after the initial line begins
		/// with two spaces. Groups on the same line are separated by a
		/// single space.
		///
		/// </summary>
		/// <param name="unfolded">The unfolded byte string.</param>
		/// <param name="offset">The number of characters on the first line
		/// already being used and unavailable.</param>
		/// <returns>A folded byte string.</returns>
		public static ByteString Fold(ByteString unfolded, int offset)
		{
			ByteStringBuilder folded = new ByteStringBuilder();

			byte[] data = unfolded.Data;
			int pos = unfolded.Offset;
			int end = pos + unfolded.Length;
			// The first line starts with the offset already used, so the first group has less room
			// than the 76 bytes allowed.
			int numBytesOnLine = offset;
			int numGroups = 0;

			// Whitespace is split into groups of non-whitespace. Any run of spaces, tabs or old
			// line breaks becomes one space or a new fold, so the original spacing is lost.
			while (pos < end)
			{
				pos = TextUtil.SkipWhiteSpace(data, pos, end);
				int groupBegin = pos;
				pos = TextUtil.SkipNonWhiteSpace(data, pos, end);
				int groupLength = pos - groupBegin;

				if (groupLength > 0)
				{
					int length = (numGroups > 0 ? 1 : 0);
					// Adding the next group would push the line past 76 bytes, so a new
					// continuation line is started first. A single group longer than the room left
					// still goes out whole, so a line can exceed 76 bytes.
					if ((numBytesOnLine + length + groupLength) > 76)
					{
						folded.Append(TextUtil.EOL);
						folded.Append((byte)' ');
						folded.Append((byte)' ');
						// A continuation line starts with two spaces, so it begins with 2 bytes
						// already used.
						numBytesOnLine = 2;
						numGroups = 0;
						length = 0;
					}
					// only one space between groups on a line
					if (numGroups > 0)
					{
						folded.Append((byte)' ');
					}
					folded.Append(data, groupBegin, groupLength);
					numGroups++;
					numBytesOnLine += length + groupLength;
				}
			}
			return folded.ToByteString();
		}

		/// <summary>
		/// Unfolds text which may span many lines by joining its
		/// groups with single spaces.
		/// </summary>
		/// <param name="folded">The folded line</param>
		/// <returns>A byte string.</returns>
		public static ByteString Unfold(ByteString folded)
		{
			ByteStringBuilder unfolded = new ByteStringBuilder();

			byte[] data = folded.Data;
			int pos = folded.Offset;
			int end = pos + folded.Length;
			int numGroups = 0;

			// This is the reverse of Fold up to whitespace. Every run of whitespace, including
			// CRLF followed by indentation, collapses to one space, and leading and trailing
			// whitespace is dropped. Empty or all-whitespace input gives an empty string.
			while (pos < end)
			{
				pos = TextUtil.SkipWhiteSpace(data, pos, end);
				int groupBegin = pos;
				pos = TextUtil.SkipNonWhiteSpace(data, pos, end);
				int groupLength = pos - groupBegin;

				if (groupLength > 0)
				{
					// only one space between addresses and
					// only one space on continuation lines
					if (numGroups > 0)
					{
						unfolded.Append((byte)' ');
					}
					unfolded.Append(data, groupBegin, groupLength);
					numGroups++;
				}
			}
			return unfolded.ToByteString();
		}
	}
}
