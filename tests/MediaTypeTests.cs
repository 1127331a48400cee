/*
 * Checks that MediaType splits type, subtype and parameters. It exposes boundary, charset and name
 * as properties, maps the type to an MType value, and reassembles edits in parameter order.
 */
using Elnovik.IO;
using Elnovik.Mime;
using Xunit;

public class MediaTypeTests
{
	private static MediaType Parse(string text)
	{
		MediaType type = new MediaType(new ByteString(text));
		type.Parse();
		return type;
	}

	[Fact]
	public void ParsesTypeSubtypeAndParameters()
	{
		MediaType type = Parse("multipart/mixed; boundary=\"b 1\"; charset=us-ascii");

		Assert.Equal("multipart", type.Type);
		Assert.Equal("mixed", type.Subtype);
		Assert.Equal(MType.Multipart, type.TypeAsEnum());
		Assert.Equal(2, type.NumParameters);
		// A quoted value loses its quotes, and an absent parameter reads as "".
		Assert.Equal("b 1", type.Boundary);
		Assert.Equal("us-ascii", type.Charset);
		Assert.Equal("", type.Name);

		// Parsing new text drops the parameters of the old text.
		type.String = new ByteString("text/plain");
		type.Parse();
		Assert.Equal("", type.Boundary);
		Assert.Equal("", type.Charset);
	}

	[Fact]
	public void EditsAreAssembledAndClonesStayAsTheyWere()
	{
		MediaType type = Parse("multipart/mixed; boundary=b1; charset=us-ascii");
		MediaType clone = (MediaType)type.Clone();

		type.Boundary = "b 2";
		type.Name = "report.pdf";
		type.Assemble();
		// An existing parameter is changed in place, a new one is appended, and a value containing
		// a space is quoted. The clone keeps its old values.
		Assert.Equal("multipart/mixed; boundary=\"b 2\"; charset=us-ascii; name=report.pdf", type.String.ToString());
		Assert.Equal("b1", clone.Boundary);
		Assert.Equal(2, clone.NumParameters);

		Assert.Equal(MType.Multipart, type.TypeAsEnum());
		type.Type = "text";
		Assert.Equal(MType.Text, type.TypeAsEnum());
		type.TypeFromEnum(MType.Application);
		type.Subtype = "pdf";
		type.RemoveParameterAt(0);
		Parameter empty = new Parameter();
		empty.Name = "x-empty";
		type.InsertParameterAt(0, empty);
		type.Charset = "utf-8";
		// With the old boundary removed at index 0, the created boundary ends up last. An empty
		// value is written as a quoted empty string.
		string boundary = type.CreateBoundary(3);
		type.Assemble();
		Assert.StartsWith("------------Boundary-03=_", boundary);
		Assert.Equal("application/pdf; x-empty=\"\"; charset=utf-8; name=report.pdf; boundary=\"" + boundary + "\"", FieldBody.Unfold(type.String).ToString());
		Assert.Equal(boundary, Parse(type.String.ToString()).Boundary);
	}

	[Fact]
	public void CommentsAreSkippedAndMalformedPartsEndTheParse()
	{
		// Comments and the spaces around "/", ";" and "=" are skipped.
		MediaType commented = Parse("text (body) / plain (of it) ; charset = \"utf-8\" (there)");
		Assert.Equal("plain", commented.Subtype);
		Assert.Equal("utf-8", commented.Charset);

		MediaType noSubtype = Parse("text");
		Assert.Equal("text", noSubtype.Type);
		Assert.Equal("", noSubtype.Subtype);

		// A parameter without "=" ends the parse, so the charset after it is lost too.
		MediaType noEquals = Parse("text/plain; format; charset=utf-8");
		Assert.Equal(0, noEquals.NumParameters);

		Assert.Equal(MType.Unknown, Parse("chemical/x-pdb").TypeAsEnum());
	}
}
