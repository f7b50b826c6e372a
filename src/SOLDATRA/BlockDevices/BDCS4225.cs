/*
 * Declares a container type that passes its physical path to its base unchanged.
 */
namespace SOLDATRA.BlockDevices
{
    internal class BDCS4225:BlockDeviceContainer
    {
        public BDCS4225(string physicalpath) : base(physicalpath)
        {
        }
    }
}
