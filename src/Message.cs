/*
 * Message is an Entity with no state of its own; every constructor passes straight to the Entity
 * base.
 */
using System;
using Elnovik.IO;

namespace Elnovik.Mime {
    public class Message : Entity {
        public Message() {
        }

        public Message(Message other) : base (other) {
        }

        public Message(ByteString bstr) : base (bstr) {
        }

        /// <summary>
        /// Uses the copy constructor so the clone is a Message, not a plain Entity.
        /// </summary>
        public override Object Clone() {
            return new Message(this);
        }
    }
}
