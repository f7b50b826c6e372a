/*
 * Defines a distinct ChatTraceFlag subtype with no members of its own.
 */
using Common;

namespace Applications.Chat.Diagnostics
{
    class AccountVerboseTraceFlag : ChatTraceFlag
    {
        public AccountVerboseTraceFlag():base()
        {
        }
    }
}
