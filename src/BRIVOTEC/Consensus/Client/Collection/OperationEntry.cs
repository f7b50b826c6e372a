/*
 * Groups a set of operations so that one master message can be passed to all of them and their
 * outgoing messages collected together.
 */
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;
using System.Collections.Generic;

namespace BRIVOTEC.Consensus.Client.Collection
{
    internal class OperationEntry
    {
        public HashSet<Operation> Operations { get; private set; }

        public OperationEntry()
        {
            Operations = new HashSet<Operation>();
        }

        public void Add(Operation operation)
        {
            Operations.Add(operation);
        }

        /// <summary>
        /// This is lazy: each operation's Transact runs only as the result is enumerated, and the
        /// set must not change while that happens or the HashSet enumerator throws.
        /// </summary>
        public IEnumerable<Message> ReceiveMaster(MasterMessage master)
        {
            foreach (var operation in Operations)
            {
                foreach (var output in operation.Transact(master))
                {
                    yield return output;
                }
            }
        }

        /// <summary>
        /// Returns true once the set is empty, so the caller can drop the entry; removing an
        /// operation that is absent still reports the current emptiness.
        /// </summary>
        public bool Remove(Operation operation)
        {
            Operations.Remove(operation);

            return Operations.Count == 0;
        }
    }
}
