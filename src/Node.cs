namespace Elnovik.Mime
{
	using System;
	using Elnovik.IO;

	/// <summary>
	/// Represents an abstract Mime.Node.
	/// </summary>
	// http://rfc.dedis.cs.nyu.edu/rfc/html/rfc5322-p3.html
	public abstract class Node : ICloneable
	{
		/// <summary>
		/// The uprocessed or unparsed byte string. This string may
		/// have been constructed from a parsed node. This usually
		/// occurs if a user modifies a parsed node.
		/// </summary>
		/// <seealso cref="String"/>
		protected ByteString mString;

		/// <summary>
		/// The parent node.
		/// </summary>
		protected Node mParent = null;

		/// <summary>
		/// The flag that indicates whether or not this node has been modified.
		/// </summary>
		protected bool mIsModified = false;

		/// <summary>
		/// Constructs an empty node. Use the Mime.Node.String property to
		/// provide the uprocessed or unparsed byte string.
		/// <seealso cref="String"/>
		/// </summary>
		public Node ()
		{
			// A new node starts unmodified with an empty string, so Assemble on it leaves the
			// string as it is until a caller sets Modified.
			mString = ByteString.Empty;
			mParent = null;
			mIsModified = false;
		}

		/// <summary>
		/// Constructs a node from another node.
		/// </summary>
		/// <param name="other"></param>
		public Node (Node other)
		{
			mString = other.mString;
			// The copy is never attached to the source's parent; whoever adds the copy to a tree
			// sets Parent.
			mParent = null;
			mIsModified = other.mIsModified;
		}

		/// <summary>
		/// Constructs a node by setting the byte string.
		/// </summary>
		/// <param name="bstr"></param>
		public Node (ByteString bstr)
		{
			mString = bstr;
			mParent = null;
			mIsModified = false;
		}

		/// <summary>
		/// Clones this node.
		/// </summary>
		/// <returns>A clone of this node.</returns>
		public virtual object Clone()
		{
			throw new InvalidOperationException("Clone not implemented for Node");
		}

		/// <summary>
		/// Gets or sets the internal byte string that has not been parsed.
		/// </summary>
		/// <remarks>
		/// The parsed or unprocessed byte string get/set property.
		/// </remarks>
		/// <value>
		/// The byte string.
		/// </value>
		/// <set>
		/// Passes the byte string to the Node.
		/// </set>
		public ByteString String
		{
			get
			{
				return mString;
			}
			set
			{
				// Assigning raw text replaces the parsed state, so this node is treated as clean,
				// but the parent's assembled text is now out of date and must be rebuilt.
				mString = value;
				mIsModified = false;
				if (mParent != null) mParent.Modified = true;
			}
		}

		/// <summary>
		/// Puts the byte string. This method does not set the modified flag.
		/// </summary>
		/// <param name="bstr"></param>
		internal void PutString(ByteString bstr)
		{
			// Unlike the String setter, this leaves both this node's flag and the parent's flag
			// untouched.
			mString = bstr;
		}

		/// <summary>
		/// Gets or sets the Node's parent.
		///
		/// A node's parent is set automatically if it is added to another
		/// node.
		/// </summary>
		public Node Parent
		{
			get
			{
				return mParent;
			}
			set
			{
				// Setting the parent does not mark either node as modified.
				mParent = value;
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether or not the node has been
		/// modified.
		///
		/// If the node has been modified, then the node's attributes are
		/// used during assembly to create a new string.  If the node has
		/// not been modified, the node's internal string is not changed.
		/// </summary>
		public bool Modified
		{
			get
			{
				return mIsModified;
			}
			set
			{
				mIsModified = value;
				// Only a true value travels up the chain of parents, so one edit marks every
				// ancestor for reassembly. Clearing the flag never clears a parent's flag.
				if (value == true && mParent != null)
				{
					mParent.Modified = true;
				}
			}
		}

		/// <summary>
		/// Parses a node. This method must be implemented to return the correct
		/// information and return it in a byte string. This information is
		/// retrieved from the getString method.
		/// </summary>
		/// <seealso cref="String"/>
		public abstract void Parse ();

		/// <summary>
		/// Assembles a node. This method must be implemented to return the correct
		/// information and return it in a byte string. This information is
		/// retrieved from the getString method.
		/// </summary>
		/// <seealso cref="String"/>
		public abstract void Assemble ();

		public override string ToString()
		{
			// Returns the stored string, which may be out of date until Assemble has run on a
			// modified node.
			return mString.ToString();
		}
	}
}
