using System;
using System.Collections.Generic;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Load;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Records;
using SOLDATRA.DataTypes.Abstract;

namespace SOLDATRA.Interfaces
{
	/// <summary>
	/// Engine contract: ICursorAllocate.
	/// </summary>
	public interface ICursorAllocate
	{
		int StackIndex { get; set; }
		int Slot { get; set; }
		void Emit(IInstructionWriter writer);
	}
}
