/*
 * Bundles a user name, its roles, a group certificate's data and a publication time into one
 * record.
 */
using Common;
using Serialization.BER;
using System;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.P4536.Data
{
    public class GroupCertificateStatus
    {
        public string UserName;
        public string[] Roles;
        public GroupCertificateData Data;
        public DateTime PublicationTime;
    }
}
