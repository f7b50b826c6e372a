/*
 * Carries the inputs for creating an access ticket: a timestamp, the client and host certificates,
 * and group names.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Security.Data
{
    public class AccessTicketParameters
    {
        public DateTime Timestamp;
        public X509Certificate2 ClientCertificate;
        public X509Certificate2 HostCertificate;
        public IEnumerable<string> GroupNames;
    }
}
