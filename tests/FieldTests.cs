/*
 * Checks that a Field folds long body text so that every line, including the one with the name,
 * fits in 76 chars, and that parsing splits name from body.
 */
using Elnovik.IO;
using Elnovik.Mime;
using Xunit;

public class FieldTests
{
	[Fact]
	public void TextSetOnAFieldsBodyFoldsWithRoomForTheName()
	{
		string subject = "This subject line is long enough that it has to be folded over more than one line of the header, with room left for its name";
		Field field = new Field();
		field.FieldName = "Subject";
		FieldBody body = new FieldBody();
		field.FieldBody = body;
		body.Text = new ByteString(subject);
		field.Assemble();

		string[] lines = field.ToString().Split("\r\n");
		Assert.True(lines.Length > 1);
		Assert.StartsWith("Subject: This", lines[0]);
		foreach (string line in lines)
		{
			Assert.True(line.Length <= 76, line);
		}
		// Unfolding gives back the subject unchanged.
		Assert.Equal(subject, FieldBody.Unfold(body.String).ToString());
		Assert.Equal(subject, body.Text.ToString());
	}

	[Fact]
	public void ParsedFieldSplitsNameAndBody()
	{
		// The spaces around the name and the colon belong to neither value.
		Field field = new Field(new ByteString(" To :  ann@y.org"));
		field.Parse();
		Assert.Equal("To", field.FieldName);
		Assert.Equal("ann@y.org", field.FieldBody.String.ToString());
		Assert.Same(field, field.FieldBody.Parent);
	}
}
