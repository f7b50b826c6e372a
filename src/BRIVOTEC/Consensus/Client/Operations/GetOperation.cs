/*
 * Fetches the content stored under a consensus key into the caller's Content stream. When the base
 * mastered query completes, the locators attached to its response are flattened into a queue of
 * storage locators. Entering LocatorSelect dequeues one and sends a storage get request to its
 * location. A relay received in ContentRetrieval is parsed as a get result: on success the body is
 * copied into Content and the state becomes Succeeded; on any error the stream is truncated and
 * LocatorSelect tries the next locator. The operation fails with FileNotFoundException when no
 * locators are found or all have been tried.
 */
using System;
using System.IO;
using System.Linq;

using System.Collections.Generic;

using Common;
using BRIVOTEC.Diagnostics;

using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Client.Operations.Abstract;

using BRIVOTEC.Storage;
using BRIVOTEC.Storage.Data;
using BRIVOTEC.Storage.Serialization;

using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Logical.Data;

using BRIVOTEC.Security.Data;
using BRIVOTEC.Security;

using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Messages;

using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Client.Operations;

public class GetOperation
	: MasteredOperation
{
	/// <summary>
	/// FIFO queue, filled when the query completes and reduced by one per retrieval attempt, so
	/// locators are tried in the order they arrived.
	/// </summary>
	private readonly Queue<StorageContentLocator> _locators;

	/// <summary>
	/// Must be set to a writable, seekable stream before a response arrives, because the copy
	/// writes into it and Length, Position and SetLength are used afterwards.
	/// </summary>
	public Stream Content
	{
		get; set;
	}



	public GetOperation(ConsensusKey key)
		: base(key)
	{
		_locators = new Queue<StorageContentLocator>();
	}



	protected override bool ShowState
		=> false;



	protected override void EnterState(StateBase sold, StateBase snew)
	{
		base.EnterState(sold, snew);

		// The state is set to ContentRetrieval before sending, so an immediate reply is routed to
		// GetReceive. For example, with three locators where the first two fail, the third is
		// tried; if it also fails, the empty queue yields E4753-13.
		if(snew is LocatorSelect)
		{
			if(0 < _locators.Count)
			{
				var locator = _locators.Dequeue();
				SetState(new ContentRetrieval());
				GetInitiate(locator);
			}
			else
			{
				SetFailed(new FileNotFoundException(
					"E4753-13: content retrieval unsuccessful."));
			}
		}
	}



	private class LocatorSelect
		: StateBase
	{
		public LocatorSelect()
		{}
	}



	/// <summary>
	/// Returns the base query unchanged.
	/// </summary>
	protected override QueryMessage CreateQuery()
	{
		var query = base.CreateQuery(); 
		return query;
	}



	protected override void OnQueryComplete(
		Mastered mastered, QueryMessage queryresponse)
	{
		// ToList enumerates the lazy sequence once, so the count and the loop see the same
		// locators.
		var contentlocators = ExtractContentLocators(queryresponse).ToList();

		if(0 < contentlocators.Count)
		{
			Trace(ShowVerbose, "M4769-06: CUBE operation GET found "
				+ contentlocators.Count + " locator(s):", contentlocators.ToDebugString());
			
			foreach(var locator in contentlocators)
			{
				// Collections are flattened recursively; an unsupported locator type throws
				// NotSupportedException out of this callback.
				EnqueueLocators(locator);
			}
			
			SetState(new LocatorSelect());
		}
		else
		{
			SetFailed(new FileNotFoundException(
				"E4753-12: CUBE operation GET content locator not found."));
		}
	}



	private class ContentRetrieval
		: StateBase
	{
		public ContentRetrieval()
		{}
	}



	protected override void OnTransact(Message message)
	{
		// Only relays in ContentRetrieval count as content responses; everything else goes to the
		// base handler.
		if(State is ContentRetrieval && message is RelayMessage relay)
		{
			GetReceive(relay);
		}
		else
		{
			base.OnTransact(message);
		}
	}



	private void GetInitiate(StorageContentLocator locator)
	{
		var relay = new RelayMessage();
		relay.Type = new MessageType((ushort)MessageKind.StorageMessage);
		relay.Timestamp = TimestampFactory.GetNextTimestamp();
		relay.Recipient = locator.Location;

		var command = new GetRelayParameters();
		// The request carries only the key bytes; the target host comes from the locator.
		command.ContentKey = Key.Bytes;
		var scs = new StorageCommandSerializer();
		scs.SerializeParameters(relay.Body, command);

		Trace(ShowVerbose, "M4769-07: CUBE operation GET retrieve content from "
			+ locator.Location + " ...");
		relay.Body.Flush();
		Send(relay);
	}



	/// <summary>
	/// Declared async void: OnTransact returns at the first await, and every error inside the try
	/// is caught here instead of reaching a caller.
	/// </summary>
	private async void GetReceive(RelayMessage response)
	{
		object header;

		try
		{
			var scs = new StorageCommandSerializer();
			header = scs.DeserializeResult(response.Body);

			// A result that carries an error message and a header that is not a GetRelayResult
			// both throw into the catch, which counts the attempt as a failed locator.
			if(header is GetRelayResult result)
			{
				if(result.ErrorMessage != null)
				{
					throw new ApplicationException(
						"E4769-09: CUBE operation GET host error: "
						+ result.ErrorMessage);
				}
			}
			else
			{
				throw new ApplicationException(
					"E4769-07: CUBE operation GET expected relay-result.");
			}

			await response.Body.CopyToAsync(Content);
			Trace(ShowVerbose, "M4769-12: CUBE operation GET received "
					+ Content.Length + " bytes.");

			// Rewinds so the caller reads the content from its start.
			Content.Position = 0;
			SetState(new Succeeded());
		}
		catch(Exception exception)
		{
			Warning(true,
				"W4753-16: CUBE operation GET content retrieval failed: "
				+ exception.Message, exception);
			// Truncating drops partial data, so the next locator's copy does not append to a
			// failed attempt.
			Content?.SetLength(0);
			SetState(new LocatorSelect());
		}
	}



	private void EnqueueLocators(IContentLocator argument)
	{
		if(argument is StorageContentLocator sloc)
		{
			_locators.Enqueue(sloc);
		}
		else if(argument is ContentLocatorCollection cloc)
		{
			foreach(var loc in cloc.Elements)
			{
				EnqueueLocators(loc);
			}
		}
		else
		{
			throw new NotSupportedException("E4753-14: locator ["
				+ argument + "] was not supported.");
		}
	}



	/// <summary>
	/// Lazy iterator: a null response or null attachment list yields nothing, and attachments for
	/// which ExtractContentLocator returns null are skipped.
	/// </summary>
	private IEnumerable<IContentLocator> ExtractContentLocators(
		QueryMessage queryresponse)
	{
		foreach(var result in queryresponse?.Attachments ?? NoAttachments)
		{
			var locator = ExtractContentLocator(result);
			
			if(locator != null)
			{
				yield return locator;
			}
		}
	}
}
