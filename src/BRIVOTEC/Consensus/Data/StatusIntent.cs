/*
 * Bit-flag status intents. Certificate is 0x07, which sets the Injection, Recovery and Meshing
 * bits together.
 */
namespace BRIVOTEC.Consensus.Data
{
  public  enum StatusIntent
    {
        None = 0,           //0000
        Injection = 0x01,   //0001
        Recovery = 0x02,    //0010
        Meshing = 0x04,     //0100

        MeshAndRecovery = Recovery | Meshing,

        Certificate = 0x0007,
    }
}
