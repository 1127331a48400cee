/*
 * Checks that Mailbox parses and builds the display name, route, local part and domain, and that
 * display names are carried as encoded words in their charset. Built mailboxes are assembled and
 * then parsed again, so output and input must agree.
 */
using Elnovik.IO;
using Elnovik.Mime;
using Xunit;

public class MailboxTests
{
	private static Mailbox Parse(string text)
	{
		Mailbox mailbox = new Mailbox(new ByteString(text));
		mailbox.Parse();
		return mailbox;
	}

	[Fact]
	public void ParsesNameRouteLocalPartAndDomain()
	{
		// The route keeps both of its comma-separated hops without the colon, and the local part
		// keeps its quotes.
		Mailbox mailbox = Parse("John Q. Public <@relay.org,@hop.org:\"john q\"@x.org>");

		Assert.Equal("John Q. Public", mailbox.DisplayName);
		Assert.Equal("@relay.org,@hop.org", mailbox.Route);
		Assert.Equal("\"john q\"", mailbox.LocalPart);
		Assert.Equal("x.org", mailbox.Domain);
		Assert.True(mailbox.Valid);
	}

	[Fact]
	public void BuildsAngleAddressQuotingTheNameWhereNeeded()
	{
		Mailbox mailbox = new Mailbox();
		mailbox.LocalPart = "jqp";
		mailbox.Domain = "x.org";
		mailbox.Route = "@relay.org";
		mailbox.DisplayName = "John Q. Public";
		mailbox.Assemble();
		Assert.Equal("\"John Q. Public\" <@relay.org:jqp@x.org>", mailbox.String.ToString());
		Assert.True(mailbox.Valid);

		mailbox.DisplayName = "Joe \"Q\" Public";
		mailbox.Assemble();
		// Quotes inside the name survive a round trip through Assemble and Parse.
		Assert.Equal("Joe \"Q\" Public", Parse(mailbox.String.ToString()).DisplayName);

		mailbox.Domain = "";
		mailbox.Assemble();
		Assert.False(mailbox.Valid);
	}

	[Fact]
	public void DisplayNamesAreDecodedAndEncodedInTheirCharset()
	{
		Mailbox andre = Parse("=?iso-8859-1?Q?Andr=E9?= <andre@x.org>");
		Assert.Equal("André", andre.DisplayName);
		Assert.Equal("iso-8859-1", andre.Charset);

		// The name is not all ASCII, so setting it switches Charset to utf-8. It is also long
		// enough to need several encoded words, yet parsing must return every char.
		string name = "Zoë Łukasiewicz, 日本 “quoted” and a name long enough for two encoded words";
		andre.DisplayName = name;
		Assert.Equal("utf-8", andre.Charset);
		andre.Assemble();
		Assert.StartsWith("=?utf-8?", andre.EncodedDisplayName);
		Mailbox reparsed = Parse(andre.String.ToString());
		Assert.Equal(name, reparsed.DisplayName);
		Assert.Equal("andre@x.org", reparsed.LocalPart + "@" + reparsed.Domain);

		andre.SetDisplayName("Zoë", "windows-1252");
		andre.Assemble();
		Assert.StartsWith("=?windows-1252?", andre.EncodedDisplayName);
		reparsed = Parse(andre.String.ToString());
		Assert.Equal("Zoë", reparsed.DisplayName);
		Assert.Equal("windows-1252", reparsed.Charset);
	}

	[Fact]
	public void WordsThatDoNotDecodeStayAsTheyStand()
	{
		// An unknown charset, "=Z" (which is not two hex digits) and text that is not base64 each
		// fail to decode, and each is kept as written.
		Assert.Equal("=?x-unknown?Q?abc?= Joe", Parse("=?x-unknown?Q?abc?= Joe <j@x.org>").DisplayName);
		Assert.Equal("=?utf-8?Q?bad=Z?=", Parse("=?utf-8?Q?bad=Z?= <j@x.org>").DisplayName);
		Assert.Equal("=?utf-8?B?###?=", Parse("=?utf-8?B?###?= <j@x.org>").DisplayName);
		// The space between the two decoded words is dropped while the one before Joe stays, and
		// Charset is taken from the first word.
		Mailbox adjacent = Parse("=?koi8-r?B?8NLJ?= =?koi8-r?Q?=D7=C5=D4?= Joe <j@x.org>");
		Assert.Equal("Привет Joe", adjacent.DisplayName);
		Assert.Equal("koi8-r", adjacent.Charset);
	}
}
