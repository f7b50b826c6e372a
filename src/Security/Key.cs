/*
 * Holds a key's identifier, algorithm object, private-part flag and raw bytes as plain mutable
 * fields with no validation.
 */
using Common;
using System;
using System.Security.Cryptography;

namespace Security
{
    public class Key
    {
        public Byte[] ID;
        public Object Algorithm;
        public Boolean HasPrivate;
        public Byte[] RawData;
    }
}
