using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Collections;

using Tools;

using SOLDATRA.Op;
using SOLDATRA.Op.Flow;
using SOLDATRA.Interfaces;
using SOLDATRA.Interop;

namespace SOLDATRA.CodeGeneration
{
    //  VmScriptBuilder aka VM Script Builder .
    //
    internal class VmScriptBuilder /* Fluent API*/
    {
        /// <summary>
        /// Collects preamble and body instructions, then computes their addresses, branch targets,
        /// listing and bytes.
        /// </summary>
        public IInstructionEncoder Encoder { get; }
        public string Listing => _listing.Value;

        protected Instruction[] ToBeEncoded => _tobeencoded.Value;

        /// <summary>
        /// Creates a new instance of the [VmScriptBuilder] class.
        /// </summary>
        public VmScriptBuilder()
        {
            _preamble = new List<Instruction>();
            // Both values are computed once, on first use. Instructions added after Listing or
            // ToByteArray has been read are ignored.
            _tobeencoded = new Lazy<Instruction[]>(ValidateToBeEncoded);
            _listing = new Lazy<string>(ValidateListing);
            _body = new List<Instruction>();
            Encoder = new VmCodeWriter();
        }

        /// <summary>
        /// Attaches the list of instructions to be encoded.
        /// </summary>
        /// <param name="inslist">
        /// Instructions to be encoded.
        /// </param>
        /// <param name="preamble">
        /// States whether the instructions to be at the head of the code.
        /// </param>
        public VmScriptBuilder WithInstructions(IEnumerable<Instruction> inslist, bool preamble = false)
        {
            // Preamble instructions always come before body instructions, whatever order the calls
            // are made in.
            List<Instruction> tobe = preamble ? _preamble : _body;
            tobe.AddRange(inslist);
            return this;
        }


        /// <summary>
        /// Validates the assembled code's coherency and arranges parameters.
        /// </summary>
        private Instruction[] ValidateToBeEncoded()
        {
            //  Assign addresses.
            //
            int addr = 0;
            List<Instruction> all = _preamble.Concat(_body).ToList();
            foreach (var ins in all)
            {
                ins.Address = addr;
                // With a null stream, Encode only reports the size, so this pass assigns addresses
                // without writing anything.
                addr += Encoder.Encode(ins, null);
            }

            //  Populate the branch addresses. In the virtual machine, labels
            //  are only placeholders and instructions that actively branch use
            // addresses thus we need to transform them here.
            //
            foreach (var br in _body.OfType<Branch>())
            {
                // Label locations are indexes into _body, not into the combined list, so a branch
                // targets an address that already includes the preamble's length.
                br.TargetAddress = _body[br.Label.Location].Address;
            }

            return all.ToArray();
        } // ValidateToBeEncoded


        private string ValidateListing()
        {
            // Shows the running stack depth before each instruction. For example, after one push
            // (balance +1) the next line shows 1.
            int stackBalance = 0;
            StringBuilder buf = new StringBuilder();

            foreach (Instruction ins in ToBeEncoded)
            {
                //  Emit comments.
                //
                if (ins.CommentsBefore.Any())
                {
                    buf.AppendLine(";");
                    foreach (var c in ins.CommentsBefore)
                    {
                        buf.AppendLine(";   " + c);
                    }
                    buf.AppendLine(";");
                }

                foreach (var label in ins.LabelsBefore)
                {
                    buf.AppendLine(label.Tag + ":");
                }

                // Emit instruction line.
                //
                buf.AppendFormat("    {0:X4} {1,3} {2}", ins.Address, stackBalance, ins.ToListingString());
                buf.AppendLine();

                // Adjust stack balance.
                //
                stackBalance += ins.Balance;
            }

            return buf.ToString();
        }


        /// <summary>
        /// Emits the VM code to the given byte stream.
        /// </summary>
            public
        byte[] ToByteArray()
        {
            using(var stream = new MemoryStream())
            {
                foreach (var ins in ToBeEncoded)
                {    
                    Encoder.Encode(ins, stream);
                }
                return stream.ToArray();
            }
        }
        //  Member data
        //
        private readonly List<Instruction> _preamble;
        private readonly Lazy<Instruction[]> _tobeencoded;
        private readonly List<Instruction> _body;
        private readonly Lazy<string> _listing;
    }
}
