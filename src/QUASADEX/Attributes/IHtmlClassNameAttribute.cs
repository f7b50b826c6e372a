/*
 * Implemented by attributes that supply an HTML class name.
 */
namespace QUASADEX.Attributes
{
    public interface IHtmlClassNameAttribute
    {
        string ClassName { get; }
    }
}
