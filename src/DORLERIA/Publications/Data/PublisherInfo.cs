/*
 * Names a publisher with a publication time and a version number.
 */
using System;

namespace DORLERIA.Publications.Data
{
    #region PublishingInfo

    public class PublisherInfo
    {
        public string PublisherName;

        public DateTime PublicationTime;

        public int Version;
    }

    #endregion
}
