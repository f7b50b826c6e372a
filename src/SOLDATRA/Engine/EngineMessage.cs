/*
 * Holds one engine message as a kind plus its text; LogicalConnection queues these as result
 * messages.
 */
using SOLDATRA.Interfaces;

namespace SOLDATRA.Engine
{
    internal class EngineMessage : IDataEngineMessage
    {
        public EngineMessageKind Kind { get; set; }
        public string Text { get; set; }

        public EngineMessage( EngineMessageKind kind, string text )
        {
            this.Kind = kind;
            this.Text = text;
        }
    }
}
