/*
 * Checks that AddressList splits header text into Mailbox and Group entries, judges the validity
 * of each entry, and writes edits back. Each test builds a list through Parse and reads entries by
 * index. Edits are followed by Assemble before String is read, and that output is parsed again to
 * count the entries.
 */
using Elnovik.IO;
using Elnovik.Mime;
using Xunit;

public class AddressListTests
{
	private static AddressList Parse(string text)
	{
		AddressList list = new AddressList(new ByteString(text));
		list.Parse();
		return list;
	}

	[Fact]
	public void ParsesMailboxesAndGroupsSkippingEmptyEntries()
	{
		// Five comma-separated pieces give three entries. The commas inside the group do not split
		// the list, the empty piece is skipped, and "bad@" still counts, but as an invalid entry.
		AddressList list = Parse("Joe <joe@x.org>, friends: ann@y.org, bob@z.org;, , bad@");

		Assert.Equal(3, list.NumAddresses);
		Mailbox joe = Assert.IsType<Mailbox>(list.AddressAt(0));
		Assert.Equal("Joe", joe.DisplayName);
		Assert.Equal("joe@x.org", joe.LocalPart + "@" + joe.Domain);
		Assert.True(joe.Valid);
		Group friends = Assert.IsType<Group>(list.AddressAt(1));
		Assert.True(friends.Valid);
		Assert.Equal("friends: ann@y.org, bob@z.org;", friends.String.ToString());
		Mailbox bad = Assert.IsType<Mailbox>(list.AddressAt(2));
		Assert.False(bad.Valid);
	}

	[Fact]
	public void GroupIsInvalidWithoutItsSemicolonOrWithAnInvalidMember()
	{
		Assert.True(Parse("undisclosed-recipients:;").AddressAt(0).Valid);
		// A group is invalid without its closing semicolon, with an invalid member, or with
		// nothing before its colon.
		Assert.False(Parse("friends: ann@y.org").AddressAt(0).Valid);
		Assert.False(Parse("friends: ann@y.org, bad@;").AddressAt(0).Valid);
		Assert.False(Parse(": ann@y.org;").AddressAt(0).Valid);
	}

	[Fact]
	public void QuotedStringsAndCommentsHideTheirSpecials()
	{
		// The quoted comma and the escaped quotes do not split the list. A trailing comment
		// becomes the display name, and a route is kept apart from a domain literal.
		AddressList list = Parse("\"Public, John \\\"Q\\\"\" <jqp@x.org>, joe@x.org (Joe Bloggs), <@relay.org:joe@[192.0.2.1]>");

		Assert.Equal(3, list.NumAddresses);
		Mailbox john = (Mailbox)list.AddressAt(0);
		Assert.Equal("Public, John \"Q\"", john.DisplayName);
		Assert.Equal("jqp", john.LocalPart);
		Mailbox joe = (Mailbox)list.AddressAt(1);
		Assert.Equal("Joe Bloggs", joe.DisplayName);
		Assert.Equal("x.org", joe.Domain);
		Mailbox routed = (Mailbox)list.AddressAt(2);
		Assert.Equal("@relay.org", routed.Route);
		Assert.Equal("[192.0.2.1]", routed.Domain);
		Assert.True(routed.Valid);
	}

	[Fact]
	public void UnclosedQuotedStringRunsToTheEnd()
	{
		// The quote never closes, so the rest of the text, comma included, forms one invalid
		// entry.
		AddressList list = Parse("\"Joe <joe@x.org>, ann@y.org");

		Assert.Equal(1, list.NumAddresses);
		Assert.False(list.AddressAt(0).Valid);
	}

	[Fact]
	public void EditsAreAssembledWithCommasAndFoldedAndClonesAreDeep()
	{
		AddressList list = Parse("ann@y.org, bob@z.org");
		AddressList clone = (AddressList)list.Clone();
		((Mailbox)clone.AddressAt(0)).Domain = "changed.org";
		// The original keeps its domain, so Clone copies each entry and re-parents it to the
		// clone.
		Assert.Equal("y.org", ((Mailbox)list.AddressAt(0)).Domain);
		Assert.Same(clone, clone.AddressAt(0).Parent);

		Mailbox carol = new Mailbox();
		carol.LocalPart = "carol";
		carol.Domain = "w.org";
		list.InsertAddressAt(0, carol);
		Assert.Equal("ann", ((Mailbox)list.RemoveAddressAt(1)).LocalPart);
		for (int i = 0; i < 4; i++)
		{
			Mailbox extra = new Mailbox();
			extra.LocalPart = "someone.with.a.long.name" + i;
			extra.Domain = "example.org";
			list.AddAddress(extra);
		}
		list.Assemble();

		string text = list.String.ToString();
		Assert.StartsWith("<carol@w.org>, bob@z.org, <someone.with.a.long.name0@example.org>,", text);
		Assert.Contains("\r\n  ", text);
		Assert.Equal(6, Parse(text).NumAddresses);
		Assert.Equal(2, clone.NumAddresses);

		list.DeleteAllAddresses();
		list.Assemble();
		Assert.Equal(0, list.String.Length);
	}
}
