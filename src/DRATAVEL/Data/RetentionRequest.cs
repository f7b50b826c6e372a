/*
 * Builds a retention request fluently from an action, a set of affected stream keys and a list of
 * retention parameters. Every With method returns the same instance.
 */
using System;
using System.Collections.Generic;

using Serialization.OBTANOR;

namespace DRATAVEL.Data
{
    public class RetentionRequest
    {
		public RetentionAction Action;
		public StreamKeySet Affected;

		[SerializerFlags(true, null)]
		public List<RetentionParameters> Parameters;

		public RetentionRequest WithAction(RetentionAction action)
        {
			Action = action;
			return this;
        }
		/// <summary>
		/// A null key is skipped. The set is created on first use and then reassigned to the value
		/// WithStreamKey returns, which is that same set.
		/// </summary>
		public RetentionRequest WithAffected(byte[] contentkey)
        {
			if (contentkey != null)
            {
				Affected = Affected ?? new StreamKeySet();
				Affected = Affected.WithStreamKey(contentkey);
			}
			return this;
        }
		/// <summary>
		/// A null sequence is skipped, but null elements inside a sequence are added as is.
		/// </summary>
		public RetentionRequest WithAffected(IEnumerable<byte[]> contentkeys)
        {
			if (contentkeys != null)
            {
				Affected = Affected ?? new StreamKeySet();
				Affected = Affected.WithStreamKeys(contentkeys);
            }
			return this;
        }
		/// <summary>
		/// Parameters is created only for the first non-null argument, so it stays null when only
		/// nulls are passed. WithParameters treats a null sequence the same way.
		/// </summary>
		public RetentionRequest WithParameter(RetentionParameters rp)
        {
			if (rp != null)
            {
				Parameters = Parameters ?? new List<RetentionParameters>();
				Parameters.Add(rp);
            }
			return this;
        }
		public RetentionRequest WithParameters(IEnumerable<RetentionParameters> rplist)
        {
			if (rplist != null)
            {
				Parameters = Parameters ?? new List<RetentionParameters>();
				Parameters.AddRange(rplist);
            }
			return this;
        }

		public RetentionRequest()
		{ }
    }
}
