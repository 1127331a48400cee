/*
 * Reads header lines from standard input and prints what the library parsed from each field body.
 * Each line becomes a Field whose lowercased name picks a parser for the body: an address list, a
 * media type, a Received stamp, or plain text for any other name. Every parser is built over the
 * body's bytes and must have Parse called before its properties are read.
 */
using System;

using Elnovik.IO;
using Elnovik.Mime;

namespace Elnovik.Mime.Example {
    /// <summary>
    /// Reads header lines "Name: body" from standard input, up to an empty line or the end,
    /// and prints what the library parsed from each body.
    /// </summary>
    public static class Program {
        public static void Main() {
            string line = Console.ReadLine();
            // A null line means input has ended, and an empty line ends the header block; either
            // one stops the loop.
            while (line != null && line.Length > 0) {
                Field field = new Field(new ByteString(line));
                // Parse fills FieldName and FieldBody, so it must run before they are read. Until
                // then the name is "" and the body is empty.
                field.Parse();
                ByteString body = field.FieldBody.String;
                Console.WriteLine(field.FieldName + ":");

                // Lowercasing with the invariant culture lets "Content-Type" and "CONTENT-TYPE"
                // reach the same case.
                switch (field.FieldName.ToLowerInvariant()) {
                case "from":
                case "to":
                case "cc":
                case "bcc":
                case "reply-to":
                    PrintAddresses(body);
                    break;
                case "content-type":
                    PrintMediaType(body);
                    break;
                case "received":
                    PrintStamp(body);
                    break;
                default:
                    Text text = new Text(body);
                    text.Parse();
                    Console.WriteLine("  text: " + text.UnicodeText);
                    Console.WriteLine("  charset: " + text.Charset);
                    break;
                }
                line = Console.ReadLine();
            }
        }

        private static void PrintAddresses(ByteString body) {
            AddressList list = new AddressList(body);
            list.Parse();
            for (int i = 0; i < list.NumAddresses; i++) {
                Address address = list.AddressAt(i);
                // An Address that is not a Mailbox is printed by its text under the label group.
                Mailbox mailbox = address as Mailbox;
                if (mailbox != null) {
                    Console.WriteLine("  mailbox: name \"" + mailbox.DisplayName + "\", local part \"" +
                                      mailbox.LocalPart + "\", domain \"" + mailbox.Domain + "\", valid " + mailbox.Valid);
                } else {
                    Console.WriteLine("  group: " + address.String + ", valid " + address.Valid);
                }
            }
        }

        private static void PrintMediaType(ByteString body) {
            MediaType type = new MediaType(body);
            type.Parse();
            Console.WriteLine("  type: " + type.Type + ", subtype: " + type.Subtype + ", enum: " + type.TypeAsEnum());
            for (int i = 0; i < type.NumParameters; i++) {
                Parameter param = type.ParameterAt(i);
                Console.WriteLine("  parameter: " + param.Name + " = " + param.Value);
            }
        }

        private static void PrintStamp(ByteString body) {
            Stamp stamp = new Stamp(body);
            stamp.Parse();
            // The names and parts arrays are parallel, so index i pairs each label with its stamp
            // part. Reordering one array without the other would mislabel the output.
            string[] names = { "from", "by", "via", "with", "id", "for" };
            string[] parts = { stamp.From, stamp.By, stamp.Via, stamp.With, stamp.Id, stamp.For };
            for (int i = 0; i < parts.Length; i++) {
                // Stamp parts with no text are not printed.
                if (parts[i].Length > 0) {
                    Console.WriteLine("  " + names[i] + ": " + parts[i]);
                }
            }
            // The date is printed even when empty, as its unparsed text.
            Console.WriteLine("  date: " + stamp.Date.String);
        }
    }
}
