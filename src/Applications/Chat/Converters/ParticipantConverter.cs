/*
 * Builds role-grouped contact lists either from a publication manifest's participants or from a
 * message header's sender and semicolon-separated recipients. It also answers permission and role
 * checks against a manifest. Manifest groups are sorted by a fixed weight per role, and message
 * lists put Sender before Recipient.
 */
namespace Applications.Chat.Converters;

using System;
using System.Collections.Generic;
using System.Linq;

using DORLERIA;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

using Applications.Chat.Data;
using Applications.Chat.Manifest;

static class ParticipantConverter
{
	public static IEnumerable<ContactReferenceCollection> GetParticipantContacts(this IPublicationManifest manifest)
	{
		var participants = manifest?.Participants;
		IEnumerable<ContactReferenceCollection> result;
		if (participants != null)
		{
			// The query is deferred: grouping and sorting run only when the result is enumerated.
			// Groups sort ascending by weight: unknown roles 0, Reader 50, Recipient 90,
			// Contributor 91, Owner 100.
			result = from p in participants
			group p by p.Role into p
			orderby GetRoleOrderingKey(p.Key)
			select new ContactReferenceCollection
			{
				Role = p.Key.ToString(),
				RoleRID = "{CHAT.R.SharingRole." + p.Key.ToString() + "}",
				Members = p.Select((SharingParticipant m) => new ContactReference(m.UserName)).ToList<ContactReference>()
			};
		}
		else
		{
			// Returns null rather than an empty sequence when the manifest or its Participants is
			// null.
			result = null;
		}
		return result;
	}

	public static List<ContactReferenceCollection> GetParticipantContacts(this MessageHeader argument)
	{
		var list = new List<ContactReferenceCollection>();
		// Without a sender, the list holds only the Recipient group, or is empty if there are no
		// recipients either.
		if (argument.Sender != null)
		{
			var contactReferenceCollection = new ContactReferenceCollection();
			contactReferenceCollection.Role = "Sender";
			contactReferenceCollection.Members = new List<ContactReference>
			{
				new ContactReference(argument.Sender)
			};
			list.Add(contactReferenceCollection);
		}
		var participantsFromSeparatedList = GetParticipantsFromSeparatedList(argument.RecipientSList);
		if (participantsFromSeparatedList != null)
		{
			list.Add(participantsFromSeparatedList);
		}
		return list;
	}

	public static ContactReferenceCollection? GetParticipantsFromSeparatedList(string? argument)
	{
		// Splits on ';' and drops empty pieces, so "a;;b;" gives members a and b; names are not
		// trimmed.
		var recipientS = (argument != null) ? (from r in argument.Split(";".ToCharArray())
		where r.Length > 0
		select r) : null;
		ContactReferenceCollection contactReferenceCollection = null;
		// Null or a string with no names yields null, not an empty group.
		if (recipientS != null && recipientS.Any<string>())
		{
			contactReferenceCollection = new ContactReferenceCollection();
			contactReferenceCollection.Role = "Recipient";
			contactReferenceCollection.Members = recipientS.Select((string r) => new ContactReference(r)).ToList<ContactReference>();
		}
		return contactReferenceCollection;
	}

	public static bool IsUserPermissionGranted(this IPublicationManifest manifest, string username, PublicationPermission permission)
	{
		bool result = false;
		// The author is granted every permission; anyone else needs an access entry whose UPN and
		// permission both match exactly.
		if (manifest.Author == username)
		{
			result = true;
		}
		else
		{
			var accessControl = manifest.AccessControl;
			if (accessControl != null)
			{
				result = accessControl.Entries.Any((PublicationACEntry e) => e.UPN == username && e.Permission == permission);
			}
		}
		return result;
	}

	public static bool IsUserInRole(this IPublicationManifest manifest, string username, SharingRole role)
	{
		// Compares the enum's underlying values, so an equal or higher SharingRole value passes;
		// this follows the enum order, not the GetRoleOrderingKey weights.
		return manifest.Participants.Any((SharingParticipant p) => p.UserName == username && role <= p.Role);
	}

	/// <summary>
	/// Sort weights for manifest role groups; any role not listed gets 0 and sorts first.
	/// </summary>
	private static int GetRoleOrderingKey(SharingRole role)
	{
		int result;
		switch (role)
		{
		case SharingRole.Contributor:
			result = 91;
			break;
		case SharingRole.Owner:
			result = 100;
			break;
		case SharingRole.Reader:
			result = 50;
			break;
		case SharingRole.Recipient:
			result = 90;
			break;
		default:
			result = 0;
			break;
		}
		return result;
	}
}
