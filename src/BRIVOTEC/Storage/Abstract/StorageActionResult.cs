/*
 * Holds the fields shared by storage action results; StorageCommandSerializer writes only those
 * not at their defaults.
 */
using System.Collections.Generic;
using BRIVOTEC.Consensus.Abstract;

namespace BRIVOTEC.Storage.Abstract
{
    public abstract class StorageActionResult
    {
        public byte[] ContentKey;
        public long BytesReceived;
        public List<IContentLocator> Locators;
        public int Status;
        public string ErrorMessage;
    }
}
