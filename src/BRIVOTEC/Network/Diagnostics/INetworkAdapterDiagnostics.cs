/*
 * Diagnostic switch for showing connector frames, readable and settable.
 */
namespace BRIVOTEC.Network.Diagnostics
{
    public interface INetworkAdapterDiagnostics
    {
        bool ShowConnectorFrames { get; set; }
    }
}
