/*
 * Checks that Stamp splits trace text into its from, by, via, with, id and for parts plus the date
 * after the semicolon. It also checks that DateTime rewrites parsed dates in one full form.
 */
using Elnovik.IO;
using Elnovik.Mime;
using Xunit;

public class StampTests
{
	private static Stamp Parse(string text)
	{
		Stamp stamp = new Stamp(new ByteString(text));
		stamp.Parse();
		return stamp;
	}

	[Fact]
	public void ParsesEachPartAndTheDateText()
	{
		Stamp stamp = Parse("from mail.x.org (mail.x.org [192.0.2.1]) by mx.y.org with ESMTP id 4A1 for <ann@y.org>; Tue, 26 Jan 1999 15:31:46 -0500 (EST)");

		Assert.Equal("mail.x.org (mail.x.org [192.0.2.1])", stamp.From);
		Assert.Equal("mx.y.org", stamp.By);
		Assert.Equal("", stamp.Via);
		Assert.Equal("ESMTP", stamp.With);
		Assert.Equal("4A1", stamp.Id);
		Assert.Equal("<ann@y.org>", stamp.For);
		// Both the from part and the date text keep their comments.
		Assert.Equal("Tue, 26 Jan 1999 15:31:46 -0500 (EST)", stamp.Date.String.ToString());
	}

	[Fact]
	public void NewStampIsDatedNowAndParsedDatesReassemble()
	{
		Stamp stamp = new Stamp();
		stamp.From = "a";
		stamp.By = "b";
		stamp.Assemble();
		string text = stamp.String.ToString();
		Assert.StartsWith("from a by b; ", text);

		// "from a by b; " is 13 chars long, so Substring(13) is just the date written for now.
		// Setting Modified makes Assemble rewrite that date, and the rewrite must match it.
		Elnovik.Mime.DateTime date = new Elnovik.Mime.DateTime(new ByteString(text.Substring(13)));
		date.Parse();
		date.Modified = true;
		date.Assemble();
		Assert.Equal(text.Substring(13), date.String.ToString());

		date = new Elnovik.Mime.DateTime(new ByteString("26 Jan 99 15:31 EST"));
		date.Parse();
		date.Modified = true;
		date.Assemble();
		// The two-digit year becomes 1999, the missing seconds become :00, EST becomes -0500, and
		// a weekday is added.
		Assert.Equal("Tue, 26 Jan 1999 15:31:00 -0500", date.String.ToString());
	}

	[Fact]
	public void StampWithoutSemicolonAndTextThatIsNoDate()
	{
		Stamp stamp = Parse("from a by b via c");
		Assert.Equal("a", stamp.From);
		Assert.Equal("c", stamp.Via);
		Assert.Equal(0, stamp.Date.String.Length);

		Elnovik.Mime.DateTime date = new Elnovik.Mime.DateTime(new ByteString("Tue, 2 Jan 1999 15:31:46 -0500"));
		date.Parse();
		// Text that is not a date keeps the earlier value. The weekday is recomputed, so Tue
		// becomes Sat.
		date.String = new ByteString("the day after tomorrow");
		date.Parse();
		date.Modified = true;
		date.Assemble();
		Assert.Equal("Sat, 2 Jan 1999 15:31:46 -0500", date.String.ToString());

		// February 30 is rejected in the same way.
		date.String = new ByteString("30 Feb 2024 10:00 +0100");
		date.Parse();
		date.Modified = true;
		date.Assemble();
		Assert.Equal("Sat, 2 Jan 1999 15:31:46 -0500", date.String.ToString());
	}

}
