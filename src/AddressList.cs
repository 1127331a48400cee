namespace Elnovik.Mime
{
	using System;
	using Elnovik.IO;

	/// <summary>
	/// Represents a Mime.AddressList.
	/// An AddressList can contain [0..] addresses.
	/// Each address can be a Mailbox address or a Group address
	/// (a display name followed by ":" and a list of mailboxes ending with ";").
	/// <seealso cref="Mailbox"/>
	/// <seealso cref="Group"/>
	/// <seealso cref="Address"/>
	/// </summary>
	/// <remarks>
	/// <code>
	/// MailboxList  = mailbox *(";" mailbox) [";"]
	///
	/// AddressList  = 0*(address ";")
	///
	/// Address =
	///	 local-part "@" domain /
	///	 *char "&lt;" local-part "@" domain "&gt;" /
	///	 phrase *char ":" groupaddress-list
	///
	/// groupaddress-list  = address *(;; "," address)
	///
	/// Mailbox = name-part angle-route-addr
	///
	/// name-part = *((word / "." / ",") [comment])
	///
	/// angle-route-addr = ("&lt;" route-addr "&gt;") / addr-spec
	///
	/// route-addr = route ":" addr-spec
	///
	/// route = obs-route
	///
	/// route = *(*comment ("@" *comment obs-domain) [obs-domain] *(*comment ","))
	///</code>
	/// Attributes:
	/// 1) Has constructor
	/// 2) Has valid flag
	/// 3) Has parser
	/// 4) Has Parse
	/// 5) Has Assembler
	/// 6) Has Assemble
	/// 7) Has an IsModified flag. If true, call Assemble. If false, return internal string
	/// A native (unparsed) string is maintained too (but may be null).  This string
	/// is the original string used to construct the node.
	///
	/// AddressLists may be grouped, for example one group (friends) with two
	/// mailboxes in it and one group (colleagues) with two mailboxes too.
	/// </remarks>
	public class AddressList : FieldBody
	{
		/// <summary>
		/// Number of element in the stack
		/// </summary>
		private int mNumAddresses;

		/// <summary>
		/// The array of addresses.
		/// </summary>
		private Address[] mAddresses;

		/// <summary>
		/// Constructs an empty Mime.AddressList.
		/// </summary>
		public AddressList()
		{
			mNumAddresses = 0;
			// The array starts with room for 10 entries and grows by doubling in _insertAddressAt.
			mAddresses = new Address[10];
		}

		/// <summary>
		/// Constructs an Mime.AddressList from another address list.
		/// </summary>
		public AddressList(AddressList other)
			: base(other)
		{
			mNumAddresses = 0;
			mAddresses = new Address[10];
			// Each address is deep-cloned and re-parented to the new list, so edits to the copy
			// never reach the source list.
			_copyAddresses(other);
		}

		/// <summary>
		/// Constructs an Mime.AddressList by setting the unprocessed byte string.
		/// </summary>
		/// <param name="bstr"></param>
		public AddressList(ByteString bstr)
			: base(bstr)
		{
			mNumAddresses = 0;
			mAddresses = new Address[10];
		}

		/// <summary>
		/// Clones this Mime.AddressList and returns the clone.
		/// </summary>
		/// <returns></returns>
		public override object Clone()
		{
			return new AddressList(this);
		}

		/// <summary>
		/// Parses the address list. See the Mime.AdressList documentation
		/// to know what this method does. Implemented from Mime.Node.
		/// </summary>
		/// <seealso cref="AddressList"/>
		/// <seealso cref="Node"/>
		public override void Parse()
		{
			// Parsing rebuilds the children from mString and throws away any unassembled edits
			// made to the old children.
			mIsModified = false;
			mText = null;
			_deleteAllAddresses();

			AddressListParser parser = new AddressListParser(mString);
			int type = parser.ParseNext();
			int beginPos = parser.AddressBeginPos;
			int endPos = parser.AddressEndPos;

			while (true)
			{
				switch (type)
				{
					case AddressListParser.ERROR:
						// Returns with the addresses parsed so far still in the list. Anything
						// after the error is not read.
						return;

					case AddressListParser.GROUP:
						// The parser reports positions relative to mString, which is what
						// Substring expects.
						ByteString groupStr = mString.Substring(beginPos, endPos - beginPos);
						Address group = new Group(groupStr);
						// The parent is set before Parse so that any change flag raised while the
						// child parses reaches this list.
						group.Parent = this;
						group.Parse();
						_addAddress(group);
						break;

					case AddressListParser.MAILBOX:
						ByteString mailboxStr = mString.Substring(beginPos, endPos - beginPos);
						Address mailbox = new Mailbox(mailboxStr);
						mailbox.Parent = this;
						mailbox.Parse();
						_addAddress(mailbox);
						break;

					case AddressListParser.NULL:
						// Null address, such as "to: ;"
						break;

					case AddressListParser.END:
						return;
				}
				type = parser.ParseNext();
				beginPos = parser.AddressBeginPos;
				endPos = parser.AddressEndPos;
			}
		}

		/// <summary>
		/// Assembles the address list. For each element in the
		/// address list, Assemble is called on the element.
		/// </summary>
		/// <seealso cref="AddressList"/>
		public override void Assemble()
		{
			// An unmodified list keeps its original string byte for byte, including its own
			// folding and spacing.
			if (mIsModified)
			{
				mString = ByteString.Empty;
				mText = null;
				ByteStringBuilder result = new ByteStringBuilder();

				int numBytes = 0;
				for (int i = 0; i < mNumAddresses; i++)
				{
					Address address = mAddresses[i];
					address.Assemble();

					// Children that assemble to an empty string are skipped, so they produce no
					// stray ", " separators.
					if (address.String.Length > 0)
					{
						if (numBytes > 0)
						{
							result.Append(new ByteString(", "));
						}
						result.Append(address.String);
						numBytes++;
					}
				}

				mText = result.ToByteString();
				mString = mText;
				// The joined result is folded as one whole, so a fold can fall between or inside
				// addresses, but only at spaces.
				MaybeFold();
				// Cleared after the fold so that the list counts as clean with the folded string
				// as its form.
				mIsModified = false;
			}
		}

		/// <summary>
		/// Gets the number of addresses in the list.
		/// </summary>
		public int NumAddresses
		{
			get
			{
				return mNumAddresses;
			}
		}

		/// <summary>
		/// Adds an Mime.Address to the list.
		/// </summary>
		public void AddAddress(Address address)
		{
			if (address != null)
			{
				_addAddress(address);
				// Marks this list and every ancestor as modified, so the next Assemble rebuilds
				// the string.
				Modified = true;
			}
		}

		/// <summary>
		/// Deletes all addresses from this list, resetting its stack.
		/// </summary>
		public void DeleteAllAddresses()
		{
			 // The removed children keep their Parent reference, unlike in RemoveAddressAt.
			 _deleteAllAddresses();
			Modified = true;
		}

		/// <summary>
		/// Returns the Mime.Address at the specified index. An exception
		/// is thrown if the index is less than 0 or greater than the number
		/// of addresses.
		/// </summary>
		public Address AddressAt(int index)
		{
			// Valid indexes run from 0 to NumAddresses - 1.
			if (index < 0 || mNumAddresses <= index)
			{
				throw new ArgumentOutOfRangeException();
			}
			return mAddresses[index];
		}

		/// <summary>
		/// Inserts the Mime.Address at the specified index.
		/// An exception is thrown if the index is less than 0 or greater than
		/// the number of addresses.
		/// </summary>
		public void InsertAddressAt(int index, Address address)
		{
			// A null address is ignored without any error; the index is checked only for a
			// non-null address.
			if (address != null)
			{
				_insertAddressAt(index, address);
				Modified = true;
			}
		}

		/// <summary>
		/// Removes the address at the specified index. An exception is thrown if
		/// the index is less than 0 or greater than the number of addresses.
		/// </summary>
		public Address RemoveAddressAt(int index)
		{
			Address result = _removeAddressAt(index);
			Modified = true;
			return result;
		}

		private void _addAddress(Address address)
		{
			_insertAddressAt(mNumAddresses, address);
		}

		private void _insertAddressAt(int index, Address address)
		{
			// Unlike AddressAt, an index equal to NumAddresses is allowed here, which means
			// appending.
			if (index < 0 || mNumAddresses < index)
			{
				throw new ArgumentOutOfRangeException();
			}

			if (mNumAddresses == mAddresses.Length)
			{
				int length = 2 * mAddresses.Length;
				// Guards against an array of length zero, which doubling would never grow.
				if (length == 0)
				{
					length = 10;
				}

				Address[] newAddresses = new Address[length];
				Array.Copy(mAddresses, 0, newAddresses, 0, mNumAddresses);
				mAddresses = newAddresses;
			}
			// Shifts the tail right by one. For example, inserting at 1 into [a, b, c] moves b and
			// c to get [a, _, b, c].
			Array.Copy(mAddresses, index, mAddresses, index + 1, mNumAddresses - index);
			mAddresses[index] = address;
			mNumAddresses++;

			address.Parent = this;
		}

		private Address _removeAddressAt(int index)
		{
			if (index < 0 || mNumAddresses <= index)
			{
				throw new ArgumentOutOfRangeException();
			}

			Address result = mAddresses[index];
			// The removed address is detached, so edits made to it later no longer mark this list.
			result.Parent = null;

			Array.Copy(mAddresses, index + 1, mAddresses, index, mNumAddresses - index - 1);
			mNumAddresses--;
			// Clears the slot freed by the shift so that the array no longer holds a reference to
			// the moved address.
			mAddresses[mNumAddresses] = null;

			return result;
		}

		private void _deleteAllAddresses()
		{
			for (int i = 0; i < mNumAddresses; i++)
			{
				// Only the used slots are cleared; the array's capacity is kept.
				mAddresses[i] = null;
			}
			mNumAddresses = 0;
		}

		private void _copyAddresses(AddressList addrList)
		{
			int numAddrList = addrList.NumAddresses;
			for (int i = 0; i < numAddrList; i++)
			{
				Address addr = (Address)addrList.AddressAt(i).Clone();
				_addAddress(addr);
			}
		}
	}

	/// <summary>
	/// Parses an address list
	///
	/// The parser adheres to RFC 5322 and returns
	/// information on a per address basis rather than
	/// parsing an entire address list.
	/// </summary>
	internal class AddressListParser
	{
		/// Error like missing '"' at end of string otherwise no error
		public const int ERROR = 0;

		/// Group, meaning it ends with ";"
		public const int GROUP = 1;

		/// Mailbox, meaning it ends with "," or etc.
		public const int MAILBOX = 2;

		/// No address, meaning two commas next to each other.
		public const int NULL = 3;

		/// Nothing more to parse
		public const int END = 4;

		//_______________________________________

		/// <remarks>
		/// grammar for our address list parser
		/// Currently used as follows:
		///  TopLevel
		///	 mailbox "," -> return mailbox
		///	 "&lt;"       -> IN_ROUTE_ADDR
		///	 ":"          -> IN_GROUP, return group
		///  IN_ROUTE_ADDR
		///	 "&gt;"       -> TopLevel
		///  IN_GROUP
		///	 ";"          -> TopLevel
		/// </remarks>
		private const byte COMMA = (byte)',';
		private const byte COLON = (byte)':';
		private const byte SEMI_COLON = (byte)';';
		private const byte LESS_THAN = (byte)'<';
		private const byte GREATER_THAN = (byte)'>';

		//_______________________________________
		private const int TOP_LEVEL = 0;
		private const int IN_GROUP = 1;
		private const int IN_ROUTE_ADDR = 2;

		private const int MATCH = 31;

		private const int EOM_TOKEN = Rfc822Tokenizer.EOF;
		private const int SPECIAL_TOKEN = Rfc822Tokenizer.SPECIAL;

		//_______________________________________

		private byte[] mByteArray;
		private int mByteArrayOffset;

		private Rfc822Tokenizer mTokenizer = null;
		private int mAddressType = ERROR;
		private int mAddressBeginPos;
		private int mAddressEndPos;

		//_______________________________________

		/// <summary>
		/// Create an address list parser to parse the
		/// string and return one token (ERROR, MAILBOX, or GROUP)
		/// for each iteration of calling ParseNext.
		///
		/// While ParseNext returns a valid token, others may be
		/// read.  Null tokens are recognized.
		/// </summary>
		/// <param name="bstr">a string of address</param>
		public AddressListParser(ByteString bstr)
		{
			mByteArray = bstr.Data;
			int offset = bstr.Offset;
			int length = bstr.Length;
			mByteArrayOffset = offset;
			// The tokenizer is bounded to this string's slice of the shared byte array. Positions
			// it returns are absolute in that array, and the accessors subtract the offset.
			mTokenizer = new Rfc822Tokenizer(mByteArray, offset, offset + length);

			// Initialize parser state.
			mAddressType = NULL;
			mAddressBeginPos = offset;
			mAddressEndPos = offset;
		}

		//_______________________________________

		public int AddressType
		{
			get
			{
				return mAddressType;
			}
		}

		public int AddressBeginPos
		{
			get
			{
				// This position is relative to the start of the parsed ByteString, not to the
				// start of the byte array.
				return mAddressBeginPos - mByteArrayOffset;
			}
		}

		public int AddressEndPos
		{
			get
			{
				return mAddressEndPos - mByteArrayOffset;
			}
		}

		/// <summary>
		/// This method acts as a pseudo-accessor method.  It parses
		/// the underlying byte array until it encounters an event (which
		/// suggests that the end of an address has been found) and
		/// then returns the type of address that was found.  ParseNext
		/// should be called first, then call the accessor methods
		/// to retrieve the information about the address found in
		/// the byte string.  Each time ParseNext is called, all
		/// the information returned by the accessor methods will be
		/// reset to the values gleaned by that particular ParseNext run.
		///
		/// When a MAILBOX or GROUP is returned, AddressBeginPos
		/// and AddressEndPos together describe the range of the
		/// mailbox or group string within the parsed byte string.
		/// </summary>
		/// <returns>MAILBOX, GROUP, NULL or END</returns>
		public int ParseNext()
		{
			int type = mTokenizer.ParseNext();
			int tokenBegin = mTokenizer.TokenBegin;
			int tokenEnd = mTokenizer.TokenEnd;

			// If the first token is EOM_TOKEN, which is zero, the test below fails and the call
			// reports END with an empty range.
			mAddressType = END;
			mAddressBeginPos = tokenBegin;
			mAddressEndPos = tokenBegin;

			if ((type & MATCH) != 0)
			{
				// Begin parsing at start of address. Continue scanning tokens until end of
				// address is reached, or end of byte string is reached.
				int state = TOP_LEVEL;

				// Set the default address type (may be reset when a complete address is parsed)
				mAddressType = MAILBOX;

				bool isDone = false;
				while (!isDone)
				{
					if (type == EOM_TOKEN)
					{
						isDone = true;
					}
					else if (type == SPECIAL_TOKEN)
					{
						byte c = mByteArray[tokenBegin];
						switch (state)
						{
							case TOP_LEVEL:
								switch (c)
								{
									case SEMI_COLON:
										break;

									// A comma ends a mailbox only at the top level; commas inside
									// angle brackets or a group do not. The comma is not included
									// in the range, and the next call starts at the token after
									// it.
									case COMMA:
										// If end of token is reached, the default mailbox type will
										// be returned.
										isDone = true;
										break;

									case LESS_THAN:
										state = IN_ROUTE_ADDR;
										break;

									// A colon at the top level, outside angle brackets, makes the
									// whole address a group. The parser then stays inside it until
									// a ';' is found.
									case COLON:
										// A group has been encountered
										mAddressType = GROUP;
										state = IN_GROUP;
										break;

									default:
										break;
								}
								break;

							case IN_ROUTE_ADDR:
								// Inside angle brackets, a ':' from a route or a ',' is not
								// treated as a separator.
								if (c == GREATER_THAN)
								{
									state = TOP_LEVEL;
								}
								break;

							case IN_GROUP:
								// In group mailboxes now
								// Get out of the group when the end of group indicator is encountered ';'
								// Ignore ',' they separate the group's mailboxes.
								if (c == SEMI_COLON)
								{
									state = TOP_LEVEL;
								}
								break;

							default:
								break;
						} // end switch
					}

					if (!isDone)
					{
						// The range is extended only over tokens that were consumed, so it ends
						// after the last token of the address and never includes the closing
						// comma.
						mAddressEndPos = tokenEnd;
						type = mTokenizer.ParseNext();
						tokenBegin  = mTokenizer.TokenBegin;
						tokenEnd    = mTokenizer.TokenEnd;
					}
				} // end while

				// No token was consumed before a comma or the end of the input. For example, the
				// second entry in "a@b,,c@d" is reported as NULL.
				if (mAddressBeginPos == mAddressEndPos)
				{
					mAddressType = NULL;
				}
			} // end if (end of string)

			return mAddressType;
		} // end parseNext
	}
}
