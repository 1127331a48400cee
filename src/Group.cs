namespace Elnovik.Mime
{
	using Elnovik.IO;

	/// <summary>
	/// Represents a group address: a display name, a colon, a list of mailboxes and a
	/// semicolon, as in "friends: ann@y.org, bob@z.org;". A group is only parsed; its text is
	/// never rebuilt.
	/// </summary>
	public class Group : Address
	{
		/// <summary>
		/// Constructs an empty group.
		/// </summary>
		public Group()
		{
		}

		/// <summary>
		/// Constructs a group from another group.
		/// </summary>
		/// <param name="other"></param>
		public Group(Group other)
			: base(other)
		{
		}

		/// <summary>
		/// Constructs a group by setting its unparsed byte string.
		/// </summary>
		/// <param name="bstr"></param>
		public Group(ByteString bstr)
			: base(bstr)
		{
		}

		/// <summary>
		/// Clones this group.
		/// </summary>
		/// <returns>A clone of this group.</returns>
		public override object Clone()
		{
			return new Group(this);
		}

		/// <summary>
		/// Reads the display name before the colon and each member mailbox between the colon
		/// and the semicolon. The group is valid when the name is not empty, a semicolon closes
		/// it and every member is valid; a group with no members is valid.
		/// </summary>
		public override void Parse()
		{
			mIsModified = false;
			mText = null;
			mIsValid = false;

			byte[] data = mString.Data;
			int offset = mString.Offset;
			Rfc822Tokenizer tokenizer = new Rfc822Tokenizer(data, offset, offset + mString.Length);
			bool hasName = false;
			int type = tokenizer.ParseNext();
			while (type != Rfc822Tokenizer.EOF && !IsSpecial(type, data[tokenizer.TokenBegin], (byte)':'))
			{
				if (type == Rfc822Tokenizer.ATOM || type == Rfc822Tokenizer.QUOTED_STRING)
				{
					hasName = true;
				}
				type = tokenizer.ParseNext();
			}
			int membersBegin = tokenizer.TokenEnd;
			while (type != Rfc822Tokenizer.EOF && !IsSpecial(type, data[tokenizer.TokenBegin], (byte)';'))
			{
				type = tokenizer.ParseNext();
			}
			if (!hasName || type == Rfc822Tokenizer.EOF)
			{
				return;
			}

			// The members are parsed as an address list, and each must be a valid mailbox.
			AddressList members = new AddressList(mString.Substring(membersBegin - offset, tokenizer.TokenBegin - membersBegin));
			members.Parse();
			mIsValid = true;
			for (int i = 0; i < members.NumAddresses; i++)
			{
				Address member = members.AddressAt(i);
				if (!(member is Mailbox) || !member.Valid)
				{
					mIsValid = false;
				}
			}
		}

		/// <summary>
		/// Tells whether a token of the given type, starting with the given byte, is that
		/// special byte.
		/// </summary>
		private static bool IsSpecial(int type, byte first, byte special)
		{
			return type == Rfc822Tokenizer.SPECIAL && first == special;
		}
	}
}
