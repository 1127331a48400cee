namespace Elnovik.Mime
{
	using Elnovik.IO;

	/// <summary>
	/// Represents a header field: a name, a colon and a field body, as in "Subject: Hello".
	/// </summary>
	public class Field : Node
	{
		/// <summary>
		/// The field's name, without the colon.
		/// </summary>
		private string mFieldName;

		/// <summary>
		/// The field's body, whose parent is this field.
		/// </summary>
		private FieldBody mFieldBody;

		/// <summary>
		/// Constructs an empty field with an empty body.
		/// </summary>
		public Field()
		{
			mFieldName = "";
			mFieldBody = new FieldBody();
			mFieldBody.Parent = this;
		}

		/// <summary>
		/// Constructs a field from another field; the body is cloned.
		/// </summary>
		/// <param name="other"></param>
		public Field(Field other)
			: base(other)
		{
			mFieldName = other.mFieldName;
			mFieldBody = (FieldBody)other.mFieldBody.Clone();
			mFieldBody.Parent = this;
		}

		/// <summary>
		/// Constructs a field by setting its unparsed byte string.
		/// </summary>
		/// <param name="bstr"></param>
		public Field(ByteString bstr)
			: base(bstr)
		{
			mFieldName = "";
			mFieldBody = new FieldBody();
			mFieldBody.Parent = this;
		}

		/// <summary>
		/// Clones this field.
		/// </summary>
		/// <returns>A clone of this field.</returns>
		public override object Clone()
		{
			return new Field(this);
		}

		/// <summary>
		/// Gets or sets the field's name.
		/// </summary>
		public string FieldName
		{
			get
			{
				return mFieldName;
			}
			set
			{
				mFieldName = value;
				Modified = true;
			}
		}

		/// <summary>
		/// Gets or sets the field's body; the body's parent becomes this field.
		/// </summary>
		public FieldBody FieldBody
		{
			get
			{
				return mFieldBody;
			}
			set
			{
				mFieldBody = value;
				mFieldBody.Parent = this;
				Modified = true;
			}
		}

		/// <summary>
		/// Parses the name, the text before the first colon, and the body, the text after it
		/// less its leading whitespace, as a plain field body.
		/// </summary>
		public override void Parse()
		{
			mIsModified = false;
			byte[] data = mString.Data;
			int begin = mString.Offset;
			int end = begin + mString.Length;
			int colon = begin;
			while (colon < end && data[colon] != (byte)':')
			{
				colon++;
			}
			mFieldName = mString.Substring(0, colon - begin).Trim().ToString();

			int bodyBegin = TextUtil.SkipWhiteSpace(data, System.Math.Min(colon + 1, end), end);
			mFieldBody = new FieldBody(mString.Substring(bodyBegin - begin, end - bodyBegin));
			mFieldBody.Parent = this;
			mFieldBody.Parse();
		}

		/// <summary>
		/// Assembles the body and writes "Name: " followed by the body's string.
		/// </summary>
		public override void Assemble()
		{
			if (mIsModified)
			{
				mFieldBody.Assemble();
				ByteStringBuilder b = new ByteStringBuilder();
				b.Append(mFieldName);
				b.Append((byte)':');
				b.Append((byte)' ');
				b.Append(mFieldBody.String);
				mString = b.ToByteString();
				mIsModified = false;
			}
		}
	}
}
