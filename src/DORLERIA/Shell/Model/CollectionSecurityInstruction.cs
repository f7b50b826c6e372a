/*
 * Shows and changes the security of a collection. Parse reads the path, the switches and the "-p"
 * participants. ExecuteAsync opens the collection and prints its CPK and participants, then asks a
 * DORLERIAGroupSecurityMapper for the group quorum, creating it if asked to. When participants
 * were named or "-p-" was given, a sharing group led by the current user as Owner is applied
 * through the same mapper and its status re-read before printing. GroupStatus carries the mapper
 * and its latest status between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DORLERIA.Collections;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Security.Groups;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

using Common;
using Common.Data;


using Security.Context;

using static Common.StringExtensions;


namespace DORLERIA.Shell.Model
{
    [CommandName("collection-security", "colsec")]
    public class CollectionSecurityInstruction : InstructionModelAsync
    {
        /// <summary>
        /// If true, the group quorum is created when it is not available.
        /// </summary>
        public bool CreateIf { get; set; }
        /// <summary>
        /// Set by "-p-"; applies the sharing group even when no participants were named, in which
        /// case it holds only the current user as Owner.
        /// </summary>
        public bool ForceApply { get; set; }

        /// <summary>
        /// Collection path in the respective collection manager.
        /// </summary>
        public PathSpecModel Path { get; set; }

        /// <summary>
        /// Participants to add/update.
        /// </summary>
        public List<Publications.Data.SharingParticipant> Participants { get; }


        /// <summary>
        /// Uses two states: "-p" makes the next token a participant with the Contributor role,
        /// after which parsing returns to options. Example: "docs -p user1 -c" gives Path "docs",
        /// one Contributor and CreateIf. A "-p" as the last token adds nobody. The first other
        /// token is the path; a second one throws.
        /// </summary>
        public static CollectionSecurityInstruction Parse(IEnumerable<string> tokens)
        {
            int state = 1;
            const int STATE_FIELD = 1;
            const int STATE_PARTICIPANT = 2;

            var m = new CollectionSecurityInstruction();
            foreach (var token in tokens)
            {
                if (STATE_FIELD == state) // command-line arguments
                {
                    if (token.StartsWith("-"))
                    {
                        switch (token)
                        {
                            case "-p": state = STATE_PARTICIPANT; break;
                            case "-p-": m.ForceApply = true; break;
                            case "-c": m.CreateIf = true; break;
                            case "-v": m.Verbose = true; break;
                            default: throw new ArgumentException("E5145-06: option " + token.Quote() + " unsupported.");
                        }
                    }
                    else if (null == m.Path)
                    {
                        m.Path = new PathSpecModel(token);
                    }
                    else
                    {
                        throw new ArgumentException("E4948-05: path was already specified.");
                    }
                }
                else if (STATE_PARTICIPANT == state)
                {
                    m.Participants.Add(new SharingParticipant(token, SharingRole.Contributor));
                    state = STATE_FIELD;
                }
            }

            return m;
        }


        public CollectionSecurityInstruction()
        {
            // Created here so Parse can add participants without a null check.
            Participants = new List<Publications.Data.SharingParticipant>();
        }


        #region InstructionModel : Abstract Implementation
        /// <summary>
        /// Path and an open collection are required through Check. Collection security is printed
        /// before the group inquiry, which may create the quorum when CreateIf is set.
        /// </summary>
        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            Check(
                Path != null,
                "E5145-07: collection path required.");
            ICollectionManagerEntry colentry = ic.Collections.OpenCollection(Path.Segments);
            Check(
                colentry != null,
                "E5145-09: collection not found.");
            // GetSecurity(null) supplies the acting user, who becomes Owner in any group this
            // command applies.
            ISecurityContext actor = ic.GetSecurity(null);

            await InquireCollectionSecurity(ic, colentry, actor);
            var group = await InquireGroupSecurity(ic, colentry, actor);
            if (Participants.Any() || ForceApply)
            {
                // The applied group lists the actor as Owner plus every parsed participant as
                // Contributor.
                var sharinggroup = new SharingGroup()
                    .WithParticipant(actor.UserName, SharingRole.Owner)
                    .WithParticipants(Participants);

                Trace(true, "M5146-10: apply group security:", sharinggroup.ToDebugString());
                await group.Mapper.Apply(sharinggroup);
                // Status is read again after Apply so the printout shows the applied membership.
                group.Status = await group.Mapper.GetStatus();
            }
            PrintGroupStatus(ic, group);
        }

        /// <summary>
        /// Prints the group anchor, then one line per certificate with the user name padded to 50
        /// characters, the publication time to the minute and the roles.
        /// </summary>
        private void PrintGroupStatus(IInstructionContext ic, GroupStatus group)
        {
            GroupSecurityStatus status = group.Status;

            ic.Print("D5146-08: group " + DigestFormatter.To20String(status.Anchor) + " security available.");
            foreach (var s in status.Certificates)
            {
                ic.Print(string.Format("D5146-09: {0,-50}|{1}|{2}", s.UserName, s.PublicationTime.ToString("yyyy-MM-dd HH:mm"), s.Roles.ToSeparatorList()));
            }
        }

        /// <summary>
        /// Calls GetStatus at most twice. If no quorum exists and CreateIf is set, it applies a
        /// group holding only the actor as Owner and checks again; otherwise, or if the second
        /// check also finds none, it prints that the quorum is unavailable. The mapper is returned
        /// with the last status so ExecuteAsync can reuse it.
        /// </summary>
        private async Task<GroupStatus> InquireGroupSecurity(IInstructionContext ic, ICollectionManagerEntry colentry, ISecurityContext actor)
        {
            bool isretry = false;
            var gmap = new DORLERIAGroupSecurityMapper(ic.Collections, colentry.CollectionURI, colentry.MasterRepository, actor);
            GroupSecurityStatus status;
            while (true)
            {
                status = await gmap.GetStatus();
                if (status.Quorum != null)
                {
                    Trace(true, "M5146-02: group quorum available.");
                    break;
                }
                else if (!isretry && CreateIf)
                {
                    var sharinggroup = new SharingGroup();
                    sharinggroup.WithParticipant(actor.UserName, SharingRole.Owner);
                    await gmap.Apply(sharinggroup);
                    ic.Print("M5146-05: group quorum created.");
                    isretry = true;
                }
                else
                {
                    ic.Print("M5146-04: group quorum NOT available.");
                    break;
                }
            }
            return new GroupStatus()
            {
                Mapper = gmap,
                Status = status,
            };
        }

        /// <summary>
        /// Acquires the collection security for the master repository and the actor, then prints
        /// the key identifier, the algorithm and the participants; a "*" marks participants whose
        /// Security is set.
        /// </summary>
        private async Task InquireCollectionSecurity(IInstructionContext ic, ICollectionManagerEntry colentry, ISecurityContext actor)
        {
            var cp = new CollectionSecurityParameters
            {
                CollectionURI = colentry.CollectionURI,
                Repository = colentry.MasterRepository,
                Actor = actor,
            };
            var colsec = await DORLERIASecurityOperations.AcquireCollectionSecurity(cp);

            ic.Print("D5145-10: CPK:             " + colsec.CPK.KeyIdentifier.To20String());
            ic.Print("D5145-10: Algorithm:       " + colsec.CPK.ProtectionAlgorithm.SQLIDQuote());
            ic.Print("D5145-11: Implementation:  [" + colsec + "].");
            foreach (var p in colsec.Participants)
            {
                ic.Print(string.Format("D5145-12: {0}|{1,-40}", (p.Security == null ? " " : "*"), p.UserName));
            }
        }
        #endregion

        /// <summary>
        /// Pairs the mapper with its most recent status; ExecuteAsync replaces Status after
        /// applying changes.
        /// </summary>
        class GroupStatus
        {
            public GroupSecurityMapper Mapper;
            public GroupSecurityStatus Status;
        }
    }
}
