using System;
using System.Collections.Generic;
using System.Text;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

namespace DORLERIA.Security.Groups
{
    /// <summary>
    /// Prototypal collection of protocolled GroupActorCertififcateEntry. Acts as a data source for Group membership.
    /// </summary>
    public class GroupCertificateCollection
    {
        readonly Dictionary<string, GroupCertificateEntry>  _certificates;


        /// <summary>
        /// Indicate assigned group participants host repositories.
        /// </summary>
        public IEnumerable<GroupCertificateEntry>           Certificates
        {
            // A live view of the dictionary values, so later additions show through it.
            get { return _certificates.Values; }
        }


        /// <summary>
        /// Indicate that mapping is empty and Group methods cannot perform without acquiring participants certificates.
        /// </summary>
        public bool IsEmpty
        {
            get { return _certificates.Count == 0; }
        }


        /// <summary>
        /// THe number of stored certificates.
        /// </summary>
        public int  Count
        {
            get{    return  _certificates.Count;    }
        }


        public GroupCertificateCollection()
        {
            this._certificates  = new Dictionary<string, GroupCertificateEntry>();
        }


        public string   ToDebugString()
        {
            StringBuilder   sb  = new StringBuilder();
            foreach (GroupCertificateEntry cert in _certificates.Values)
            {
                // Columns are role, G if in the group, R if in the repository, user name padded to
                // 10, and action last.
                sb.AppendFormat("- {0,-20} {1}{2} {4,-10} {3}", 
                    cert.Role, cert.InGroup?"G":" ", cert.InRepository?"R":" ", cert.Action, cert.UserName);
                sb.AppendLine();
            }
            return  sb.ToString();
        }


        /// <summary>
        /// Aggregate given member certificate into the collection.
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public GroupCertificateCollection    WithCertificate(GroupCertificateEntry certificate)
        {
            // A null user name makes the dictionary lookup throw ArgumentNullException.
            string  username    = certificate.UserName;

            if (!_certificates.TryGetValue(username, out GroupCertificateEntry existing))
            {   // Add new
                _certificates.Add(username, certificate);
            }
            else
            {   // Existing record
                // The first entry seen for a user stays stored and absorbs later ones, so
                // references handed out earlier stay valid.
                existing.Merge(certificate);
            }

            return this;
        }


        public GroupCertificateCollection WithCertificates(IEnumerable<GroupCertificateEntry> certificates)
        {
            foreach (GroupCertificateEntry cert in certificates) WithCertificate(cert);
            return this;
        }

        public GroupCertificateEntry    TryGetEntry(string username)
        {
            // Returns null for an unknown user name instead of throwing.
            _certificates.TryGetValue(username, out GroupCertificateEntry existing);
            return  existing;
        }


        public void Apply(GroupSecurityMapper mapper, SharingGroup sgroup)
        {
            // Each participant is mapped to an entry and merged, so applying the same group twice
            // adds no duplicates.
            foreach (SharingParticipant sp in sgroup.Participants)
            {
                WithCertificate(new GroupCertificateEntry(mapper, sp));
            }
        }
    }

}
