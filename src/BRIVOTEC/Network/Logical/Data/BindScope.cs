/*
 * Scope filter for adapter bindings: Default is zero, and Local is the single bit 0x01.
 */
namespace BRIVOTEC.Network.Logical.Data
{
    public enum BindScope
    {
        Default = 0,
        Local = 0x01
    }
}
