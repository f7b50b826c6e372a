/*
 * Named marker whose Location can be set after construction, unlike Tag.
 */
using SOLDATRA.Interfaces;

namespace SOLDATRA.Op
{
	internal class Label
	{
		public string Tag { get; }

		public int Location { get; set; }

		public Label(string tag)
		{
			Tag = tag;
		}
	}
}
