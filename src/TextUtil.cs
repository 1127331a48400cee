namespace Elnovik.Mime
{
	using Elnovik.IO;

	/// <summary>
	/// Scanning helpers for header text held in byte arrays.
	/// </summary>
	internal static class TextUtil
	{
		/// <summary>
		/// The line break that ends a folded line.
		/// </summary>
		public const string EOL = "\r\n";

		/// <summary>
		/// Returns the first index from pos that is not space, tab, CR or LF, else end.
		/// </summary>
		public static int SkipWhiteSpace(byte[] data, int pos, int end)
		{
			while (pos < end && ByteString.IsWhiteSpace(data[pos]))
			{
				pos++;
			}
			return pos;
		}

		/// <summary>
		/// Returns the first index from pos that is space, tab, CR or LF, else end.
		/// </summary>
		public static int SkipNonWhiteSpace(byte[] data, int pos, int end)
		{
			while (pos < end && !ByteString.IsWhiteSpace(data[pos]))
			{
				pos++;
			}
			return pos;
		}

		/// <summary>
		/// Skips the delimited text that opens at pos: a comment, from '(' to the matching ')',
		/// nested comments included; a quoted string, from '"' to '"'; or a domain literal, from
		/// '[' to ']'. A backslash escapes the byte after it.
		/// </summary>
		/// <returns>The index just past the closing delimiter, or end when it is not closed.</returns>
		public static int SkipComment(byte[] data, int pos, int end)
		{
			byte open = data[pos];
			byte close = Closing(open);
			int depth = 1;
			pos++;
			while (pos < end)
			{
				byte c = data[pos];
				pos++;
				if (c == (byte)'\\')
				{
					pos++;
				}
				else if (c == close)
				{
					depth--;
					if (depth == 0)
					{
						return pos;
					}
				}
				else if (c == open)
				{
					depth++;
				}
			}
			return end;
		}

		/// <summary>
		/// Returns the byte that closes what the given byte opens: ')' for '(', ']' for '[',
		/// else the byte itself.
		/// </summary>
		public static byte Closing(byte open)
		{
			if (open == (byte)'(')
			{
				return (byte)')';
			}
			if (open == (byte)'[')
			{
				return (byte)']';
			}
			return open;
		}
	}
}
