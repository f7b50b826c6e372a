/*
 * Keeps a set of users keyed by user name, each with one sharing role, and turns it into a
 * publication access-control list. Every read and write of the map locks on the dictionary itself.
 * Participants hands out a copied list, so callers can enumerate while others modify the group.
 * The With methods validate, add or update, and return the group so calls chain; WithGroup merges
 * another group's snapshot into this one.
 */
using DORLERIA.Publications.Data;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Publications
{
    public class SharingGroup
    {
        /// <summary>
        /// Uses the default string comparer, so names differing only by case are separate
        /// participants.
        /// </summary>
        private Dictionary<string, SharingParticipant> _pmap;

        /// <summary>
        /// Returns a snapshot of the participants taken under the lock.
        /// </summary>
        public IEnumerable<SharingParticipant> Participants { get { lock(_pmap) { return _pmap.Values.ToList(); } } }

        public SharingGroup()
        {
            _pmap = new Dictionary<string, SharingParticipant>();
        }

        public string ToDebugString()
        {
            return Participants.Select(p => $"- {p.Role,-16} {p.UserName}").ToSeparatorList("\n");
        }

        protected void Check(bool condition, string message = null)
        {
            if (!condition) throw new ApplicationException(message ?? "E4525-23: sharing group check.");
        }

        public SharingGroup WithParticipant(string username, SharingRole role = SharingRole.Contributor)
        {
            if (string.IsNullOrEmpty(username)) throw new ArgumentNullException("username");
            // Names are validated before the lock is taken, so an invalid name throws and leaves
            // the group unchanged.
            if (!Validation.UserNameValidator.IsValidUserName(username)) throw new ArgumentException($"E4525-55: sharing participant username {username.Quote()} was malformed.");
            lock(_pmap)
            {
                SharingParticipant p;
                // A known name keeps its participant object and only takes the new role, so adding
                // a user twice leaves one entry with the later role.
                if (!_pmap.TryGetValue(username, out p)) _pmap[username] = p = new SharingParticipant() { UserName = username, Role = role };
                else p.Role = role;
            }
            return this;
        }

        public SharingGroup WithParticipant(SharingParticipant participant)
        {
            // The passed object is never stored; its name and role are copied into the group's own
            // participant.
            WithParticipant(participant.UserName, participant.Role);
            return this;
        }

        public SharingGroup WithParticipants(IEnumerable<SharingParticipant> participants)
        {
            foreach (var p in participants) WithParticipant(p);
            return this;
        }

        public SharingGroup WithGroup(SharingGroup other)
        {
            // A null group adds nothing; the other group's participants are read as a snapshot
            // under its own lock.
            if (other != null) WithParticipants(other.Participants);
            return this;
        }

        public SharingParticipant GetParticipant(string username)
        {
            SharingParticipant result;
            lock(_pmap)
            {
                // Leaves null for an unknown user name.
                _pmap.TryGetValue(username, out result);
            }
            return result;
        }

        public PublicationACL ToACL()
        {
            return new PublicationACL(Participants.Select(ConvertToACEntry));
        }

        public bool Remove(string username)
        {
            bool result;
            lock(_pmap)
            {
                result = _pmap.Remove(username);
            }
            return result;
        }

        private PublicationACEntry ConvertToACEntry(SharingParticipant argument)
        {
            return new PublicationACEntry(argument.UserName, ConvertToPermission(argument.Role));
        }

        private PublicationPermission ConvertToPermission(SharingRole role)
        {
            // Owner maps to owner and Administrator to write; every other role, Contributor
            // included, maps to read.
            switch (role)
            {
                case SharingRole.Owner: return PublicationPermission.owner;
                case SharingRole.Administrator: return PublicationPermission.write;
                default: return PublicationPermission.read;
            }
        }
    }
}
