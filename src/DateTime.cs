namespace Elnovik.Mime
{
	using System;
	using System.Globalization;
	using Elnovik.IO;

	/// <summary>
	/// Represents an RFC 5322 date-time, such as "Tue, 26 Jan 1999 15:31:46 -0500".
	/// </summary>
	public class DateTime : FieldBody
	{
		/// <summary>
		/// The English month names, in order.
		/// </summary>
		private static readonly string[] MONTHS =
		{
			"Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
		};

		/// <summary>
		/// The zone names that RFC 5322 reads, and their offsets from UTC in hours.
		/// </summary>
		private static readonly string[] ZONES = { "UT", "GMT", "EST", "EDT", "CST", "CDT", "MST", "MDT", "PST", "PDT" };
		private static readonly int[] ZONE_HOURS = { 0, 0, -5, -4, -6, -5, -7, -6, -8, -7 };

		/// <summary>
		/// The moment this date stands for, with its offset from UTC.
		/// </summary>
		private DateTimeOffset mMoment;

		/// <summary>
		/// Constructs a date that holds the current time, to the second, with this machine's
		/// offset from UTC. It is marked modified, so its first Assemble writes it.
		/// </summary>
		public DateTime()
		{
			DateTimeOffset now = DateTimeOffset.Now;
			mMoment = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
			mIsModified = true;
		}

		/// <summary>
		/// Constructs a date from another date.
		/// </summary>
		/// <param name="other"></param>
		public DateTime(DateTime other)
			: base(other)
		{
			mMoment = other.mMoment;
		}

		/// <summary>
		/// Constructs a date by setting its unparsed byte string.
		/// </summary>
		/// <param name="bstr"></param>
		public DateTime(ByteString bstr)
			: base(bstr)
		{
			mMoment = DateTimeOffset.Now;
		}

		/// <summary>
		/// Clones this date.
		/// </summary>
		/// <returns>A clone of this date.</returns>
		public override object Clone()
		{
			return new DateTime(this);
		}

		/// <summary>
		/// Reads [day-name ","] day month-name year hour ":" minute [":" second] zone. A
		/// two-digit year under 50 is 20xx, else 19xx; a trailing comment is ignored. Text
		/// that does not read as a date keeps its text, and the moment stays as it was.
		/// </summary>
		public override void Parse()
		{
			mIsModified = false;
			mText = null;

			string text = FieldBody.Unfold(mString).ToString();
			int comment = text.IndexOf('(');
			if (comment >= 0)
			{
				text = text.Substring(0, comment);
			}
			string[] parts = text.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
			// The day name, when there is one, is the first part and starts with a letter.
			int first = (parts.Length == 6 && parts[0].Length > 0 && char.IsLetter(parts[0][0])) ? 1 : 0;
			if (parts.Length - first != 5)
			{
				return;
			}

			int day;
			int year;
			int month = 0;
			for (int i = 0; i < MONTHS.Length; i++)
			{
				if (string.Compare(parts[first + 1], MONTHS[i], StringComparison.OrdinalIgnoreCase) == 0)
				{
					month = i + 1;
				}
			}
			string[] time = parts[first + 3].Split(':');
			int hour;
			int minute;
			int second = 0;
			TimeSpan offset;
			if (!ReadNumber(parts[first], out day) || month == 0 || !ReadNumber(parts[first + 2], out year) ||
				time.Length < 2 || time.Length > 3 || !ReadNumber(time[0], out hour) || !ReadNumber(time[1], out minute) ||
				(time.Length == 3 && !ReadNumber(time[2], out second)) || !ReadZone(parts[first + 4], out offset))
			{
				return;
			}
			if (year < 100)
			{
				year += (year < 50) ? 2000 : 1900;
			}

			try
			{
				mMoment = new DateTimeOffset(year, month, day, hour, minute, second, offset);
			}
			catch (ArgumentException)
			{
				// A day, hour or zone out of range is not a date.
			}
		}

		/// <summary>
		/// Writes the moment as "Tue, 26 Jan 1999 15:31:46 -0500", with English names.
		/// </summary>
		public override void Assemble()
		{
			if (mIsModified)
			{
				TimeSpan offset = mMoment.Offset;
				int minutes = (int)Math.Abs(offset.TotalMinutes);
				string zone = (offset < TimeSpan.Zero ? "-" : "+") +
					(minutes / 60).ToString("00", CultureInfo.InvariantCulture) +
					(minutes % 60).ToString("00", CultureInfo.InvariantCulture);
				mText = new ByteString(mMoment.ToString("ddd, d MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + zone);
				mString = mText;
				mIsModified = false;
			}
		}

		/// <summary>
		/// Reads a number of one or more digits.
		/// </summary>
		private static bool ReadNumber(string s, out int value)
		{
			return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
		}

		/// <summary>
		/// Reads a zone: +hhmm or -hhmm, or one of the names RFC 5322 gives.
		/// </summary>
		private static bool ReadZone(string s, out TimeSpan offset)
		{
			offset = TimeSpan.Zero;
			int index = Array.IndexOf(ZONES, s.ToUpperInvariant());
			if (index >= 0)
			{
				offset = TimeSpan.FromHours(ZONE_HOURS[index]);
				return true;
			}
			int value;
			if (s.Length != 5 || (s[0] != '+' && s[0] != '-') || !ReadNumber(s.Substring(1), out value))
			{
				return false;
			}
			offset = new TimeSpan(value / 100, value % 100, 0);
			if (s[0] == '-')
			{
				offset = offset.Negate();
			}
			return true;
		}
	}
}
