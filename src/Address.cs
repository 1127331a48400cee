namespace Elnovik.Mime
{
	using Elnovik.IO;

	/// <summary>
	/// Represents the Address.
	/// </summary>
	public abstract class Address : FieldBody
	{
		/// <summary>
		/// The optional flag indicating whether the address is valid or not.
		/// </summary>
		internal bool mIsValid = false;

		/// <summary>
		/// Constructs an empty object.
		/// </summary>
		protected Address()
		{
		}

		/// <summary>
		/// Constructs an object from another object in order to make a copy.
		/// </summary>
		/// <param name="other"></param>
		protected Address(Address other)
			: base(other)
		{
			// The flag is copied as it stands, with no new check; the raw string comes from the
			// FieldBody copy.
			mIsValid = other.mIsValid;
		}

		/// <summary>
		/// Constructs an object with the specified ByteString.
		/// </summary>
		/// <param name="bstr">The byte string.</param>
		protected Address(ByteString bstr)
			: base(bstr)
		{
		}

		/// <summary>
		/// Gets the Valid flag.
		/// </summary>
		public bool Valid
		{
			get
			{
				// This is read-only from outside. Only code in this assembly, through mIsValid,
				// changes it.
				return mIsValid;
			}
		}
	}
}
