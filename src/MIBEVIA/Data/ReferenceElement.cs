namespace MIBEVIA.Data
{
    /// <summary>
    /// A payload reference of a financial record: a type identifier and its text content.
    /// </summary>
    public class ReferenceElement
    {
        public string TypeID;           // What the reference is (a URN)
        public string TextContent;      // The reference text

        public override string ToString() => "REF(" + TypeID + "," + TextContent + ")";
    }
}
