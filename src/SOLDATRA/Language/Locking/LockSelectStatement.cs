using System.Collections.Generic;
using System.Linq;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Locking;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Language.Locking
{
    /// <summary>
    /// A list of lock requests (database, schema, table or procedure, each shared or exclusive).
    /// Validation resolves the names to IDs and expands table and procedure requests into the
    /// locks they imply; code takes the resolved locks with one LockSelect.
    /// </summary>
    internal class LockSelectStatement : Statement
    {
        private readonly List<LockSelectEntry> _requested = new List<LockSelectEntry>();
        private List<ILockRequest> _validated;

        /// <summary>
        /// The resolved requests once validated; before that, the requests as given.
        /// </summary>
        public IEnumerable<ILockRequest> Entries => (IEnumerable<ILockRequest>)_validated ?? _requested;

        public void AddEntry(LOCK_TYPE type, LOCK_MODE mode, string name = null)
        {
            _requested.Add(new LockSelectEntry { LockType = type, LockMode = mode, Name = name });
            _validated = null;
        }

        public LockSelectStatement WithRequests(IEnumerable<ILockRequest> requests)
        {
            foreach (var r in requests) _requested.Add(new LockSelectEntry(r));
            _validated = null;
            return this;
        }

        public override void Validate(ISQLResolutionContext nc)
        {
            base.Validate(nc);
            _validated = _requested.SelectMany(e => e.Validate(nc, true)).ToList();
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("VMLS1 " + string.Join(" ", _requested.Select(e => e.ToString())));
        }

        public override void Emit(StatementContext context)
        {
            context.Emit(new LockSelect(Entries));
        }
    }
}
