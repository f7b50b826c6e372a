using Serialization.BER;

namespace Security.ECIC.Elements
{
    /// <summary>
    /// Constraint of a chain entry naming the class of the certificate (see <see cref="Interfaces.ECICertificateClass"/>).
    /// </summary>
    public class ClassConstraint
    {
        internal static readonly Tag ClassTag = new Tag(TagClass.CONTEXT, false, 1);

        public string ClassIdentifier { get; set; }

        public override string ToString() => "class " + ClassIdentifier;

        internal BERNode ToNode() => BERNode.CreateUTF8String(ClassIdentifier, ClassTag);
    }
}
