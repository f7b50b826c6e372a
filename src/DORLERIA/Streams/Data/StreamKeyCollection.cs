/*
 * A list of stream keys, each a byte array; the list is null until assigned.
 */
using System.Collections.Generic;

namespace DORLERIA.Streams.Data
{
    public class StreamKeyCollection
	{
		public List<byte[]> StreamKeys;
	}
}
