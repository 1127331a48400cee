using System;

using Elnovik.IO;

namespace Elnovik.Mime {
    /// <summary>
    /// Represents a MIME entity, the base of Message. The entity keeps its text whole: Parse
    /// reads no header or body out of it, and Assemble leaves the text as it is.
    /// </summary>
    public class Entity : Node {
        public Entity() {
        }

        public Entity(Entity other) : base(other) {
        }

        public Entity(ByteString bstr) : base(bstr) {
        }

        public override Object Clone() {
            return new Entity(this);
        }

        /// <summary>
        /// Clears the modified flag; the text stays whole.
        /// </summary>
        public override void Parse() {
            mIsModified = false;
        }

        /// <summary>
        /// Leaves the text as it is.
        /// </summary>
        public override void Assemble() {
        }
    }
}
