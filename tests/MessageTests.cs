/*
 * Checks that cloning a Message yields an object whose exact type is Message and whose String
 * matches the original.
 */
using Elnovik.IO;
using Elnovik.Mime;
using Xunit;

public class MessageTests
{
	[Fact]
	public void MessageClonesToAMessageWithTheSameText()
	{
		Message message = new Message(new ByteString("Subject: hi\r\n\r\nbody\r\n"));
		object clone = message.Clone();

		Message copy = Assert.IsType<Message>(clone);
		Assert.Equal("Subject: hi\r\n\r\nbody\r\n", copy.String.ToString());
	}
}
