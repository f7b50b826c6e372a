/*
 * HTML horizontal alignment: Left, which is zero and the default, Center or Right.
 */
namespace QUASADEX.Attributes.HTML
{
    public enum HorizontalContentAlignment
    {
        Left,
        Center,
        Right
    }
}
