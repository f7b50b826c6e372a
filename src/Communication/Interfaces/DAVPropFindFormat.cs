/*
 * A content-format marker that adds one untyped public Arguments field.
 */
namespace Communication.Interfaces
{
    public class DAVPropFindFormat : DAVContentFormat
    {
        public object Arguments;
    }
}
