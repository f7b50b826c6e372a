/*
 * Parses a run of lock entries into one lock-select statement. Each entry names a lock kind, an
 * optional object name and an optional EXCLUSIVE or SHARED mode. The loop ends at the first token
 * that does not start an entry.
 */
using System;
using Common;
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Language.Locking;
using SOLDATRA.Extensions;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Tokens;

namespace SOLDATRA.Language.Syntax
{
  internal class Vmls1LockSelectSyntax : ISQLSyntax
  {
    public object Parse(ISQLParserContext reader)
    {
      LockSelectStatement stm = new LockSelectStatement();

      while (true)
      {
        bool match = true;
        string name = null;
        // The kind's keyword text is captured before reading so it can be mapped to a LOCK_TYPE
        // member by prefixing "Lock", ignoring case.
        string mode = reader.Current.Value;
        // Exclusive is the default when no mode keyword follows.
        LOCK_MODE lockmode = LOCK_MODE.LockExclusive;
        switch (reader.Current)
        {
          // DATABASE takes no name. SCHEMA and PROCEDURE take the text of the next token, whatever
          // its kind, as the name. TABLE throws.
          case DATABASE _:
            reader.Read();
            break;
          case SCHEMA _:
            reader.Read();
            name = reader.Read().Value;
            break;
          case PROCEDURE _:
            reader.Read();
            name = reader.Read().Value;
            break;
          case TABLE _:
            throw new NotSupportedException("E4410-27: lock type " + reader.Current.Value + " was not supported.");
          default:
            match = false;
            break;
        }
        if (!match)
          break;

        if (!Enum.TryParse<LOCK_TYPE>("Lock" + mode, true, out var type))
        {
          throw new ArgumentException("E4410-28: lock type " + mode.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not accepted.");
        }
        switch (reader.Current)
        {
          case EXCLUSIVE _:
            lockmode = LOCK_MODE.LockExclusive;
            reader.Read();
            break;
          case SHARED _:
            lockmode = LOCK_MODE.LockShared;
            reader.Read();
            break;
        }
        stm.AddEntry(type, lockmode, name);
      }
      return stm;
    }
  }
}
