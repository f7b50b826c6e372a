/*
 * Plain record of one network candidate.
 */
namespace BRIVOTEC.Consensus.Data
{
	using BRIVOTEC.Network;


	public class Candidate
	{
		public double Angle;
		public NetworkAddress Address;
		public ConsensusKey Key;
		public RoutingVector Routing;
		public double Score;
		public double X;
		public double Y;

		public string OrderingKey
		{
			// Fixed-width angle text sorts like the number for angles below 1000, so 12.5 becomes
			// "012.50000000:" followed by the address.
			get { return Angle.ToString("000.00000000") + ":" + Address?.ToString(); }
		}

		public Candidate()
		{
		}

		public override string ToString ()
		{
			return "C(" + Address + ")";
		}
	}
}
