namespace DORLERIA.Publications
{
    public interface ITransformationContext
    {
        /// <summary>
        /// The value of the named property, or null when the context does not know it.
        /// </summary>
        string GetProperty(string name);
    }
}
