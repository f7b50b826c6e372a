/*
 * Keyed message that carries attach parameters in Radicals and their outcomes in Results, under
 * type identifier 34.
 */
using System.Collections.Generic;
using BRIVOTEC.Consensus.Messages.Abstract;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Messages
{
    public class AttachMessage : KeyMessage
    {
        public const ushort TypeID = 34;
        public List<AttachParameters> Radicals;
        public List<AttachResult> Results;
    }
}
