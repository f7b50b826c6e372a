/*
 * Plain record for a destination: key, scheme, kind, status, error and location, with display
 * hints on key and status.
 */
using System;
using MIF.Data.Attributes;

namespace MIF.Data
{
    public class MIDestination
    {
        [MICellTemplate("segment-name")]
        public string Key;
        public string Scheme;
        public string Kind;
        [Common.ColumnDescriptor("generic-status", true, null, false, false, "100px", 0, null, null, null, null, null)]
        public string Status;
        public Exception Error;
        public string Location;
    }
}
