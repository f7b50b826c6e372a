/*
 * Base type for every instruction in the code stream. Each instruction carries Index and Address,
 * both -1 until assigned, plus the labels and comments that come before it. It also has a Balance,
 * whose subclass values (Pop -1, Duplicate +1) track its net effect on the value stack.
 * ToListingString pads the class name to 24 characters, and subclasses add details through
 * DecorateToString. Emit writes nothing unless a subclass overrides it to pass operands to the
 * IInstructionWriter.
 */
using System;
using System.Collections.Generic;
using SOLDATRA.Interfaces;
using Common;

namespace SOLDATRA.Op
{
    public abstract class Instruction
    {
        public int Index { get; set; }

        public virtual int Balance
        {
            get { return 0; }
        }

        public int Address { get; set; }

        internal List<Label> LabelsBefore { get; }

        internal List<string> CommentsBefore { get; }

        protected Instruction()
        {
            Index = -1;
            Address = -1;

            LabelsBefore = new List<Label>();
            CommentsBefore = new List<string>();
        }

        public override string ToString()
        {
            return (GetType().Name);
        }

        public string ToListingString()
        {
            return DecorateToString(GetType().Name.PadRight(24));
        }

        /// <summary>
        /// Appends the comments and returns the same instance, so this can be chained onto a new
        /// instruction; repeated calls add to the list.
        /// </summary>
        internal Instruction WithComments(IEnumerable<string> comments)
        {
            CommentsBefore.AddRange(comments);
            return this;
        }

        internal Instruction WithLabelsBefore(IEnumerable<Label> labels)
        {
            LabelsBefore.AddRange(labels);
            return this;
        }

        public virtual void Emit(IInstructionWriter writer)
        {
            // do nothing
        }

        protected virtual string DecorateToString(string result)
        {
            return result;
        }

        /// <summary>
        /// Writes the value low byte first, e.g. 0x01020304 goes out as 04 03 02 01; WriteInt64
        /// does the same over eight bytes.
        /// </summary>
        protected void WriteInt32(IInstructionWriter writer, int ival)
        {
            byte[] bytes = new byte[4];
            for (int j = 0; j < 4; j++)
            {
                bytes[j] = (byte)ival;
                ival >>= 8;
            }
            writer.WriteData(bytes);
        }

        protected void WriteInt64(IInstructionWriter writer, long lval)
        {
            byte[] bytes = new byte[8];
            for (int j = 0; j < 8; j++)
            {
                bytes[j] = (byte)lval;
                lval >>= 8;
            }
            writer.WriteData(bytes);
        }
    }
}
