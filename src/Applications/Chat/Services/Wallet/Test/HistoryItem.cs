/*
 * Holds the fields shared by every test-scheme history item, with each subclass supplying its
 * Kind; coin tracking keys items by BlockKey, so an item whose BlockKey is already present is not
 * attached again.
 */
using System;
using System.Collections.Generic;

using Applications.Chat.Services.Wallet.Test.Data;

namespace Applications.Chat.Services.Wallet.Test
{
   /// <summary>
   /// The abstract base for each type of history item.
   /// </summary>
   internal abstract class HistoryItem
   {
      public string BlockKey;
      public string PreviousBlockKey;
      public int Index;

      /// <summary>
      /// Stays null until the first AddSignature call, so readers must allow for a null list.
      /// </summary>
      public List<TS4590Signature> Signatures;

      public HistoryItem PreviousItem;

      public DateTime TransactionTime;

      public abstract ItemKind Kind
      {
         get;
      }

      public override string ToString()
      {
         return GetType().Name;
      }

      public void AddSignature(TS4590Signature signature)
      {
         Signatures = Signatures ?? new List<TS4590Signature>();
         Signatures.Add(signature);
      }
   }
}
