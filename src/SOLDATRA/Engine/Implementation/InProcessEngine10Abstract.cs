using System;

using SOLDATRA.BlockDevices;

namespace SOLDATRA.Engine.Implementation
{

    /// <summary>
    /// The <see cref="InProcessEngine10Abstract"/> class...
    /// </summary>
    internal abstract class InProcessEngine10Abstract : Engine0Z
    {
        public string BlockDeviceDriver { get; set; }
        public BlockDeviceManager BlockDeviceManager => BlockDeviceManager.Instance;

        /// <summary>
        /// The <see cref="InProcessEngine10Abstract"/> function ...
        /// </summary>
        protected InProcessEngine10Abstract() : base()
        {
        }

        protected class InitialMountEvent : EngineEvent
        {
            public readonly Exception Error;

            public InitialMountEvent(Exception error)
            {
                Error = error;
            }
        }

        protected class FinalUnmountEvent : EngineEvent
        {}

        protected class CloseConnectionsEvent : EngineEvent
        {}

        /// <summary>
        /// <see cref="VdbLogicalConnection"/> holds state information about a
        /// connection to the VDB ...
        /// </summary>
        protected class VdbLogicalConnection : LogicalConnection
        {
            /// <summary>
            /// <see cref="_parent"/> refers to the connection manager.
            /// </summary>
            private readonly InProcessEngine10Abstract _parent;

            /// <summary>
            /// <see cref="VdbLogicalConnection.Handle"/> identifies the channel that communicates with
            /// the VDB ...
            /// </summary>
            public IntPtr Handle { get; private set; }

            /// <summary>
            /// The constructor <see cref="VdbLogicalConnection"/> instantiates a new instance of a logical
            /// connection to a VDB. The VDB handle is instantiated elsewhere, as necessary ...
            /// </summary>
            public VdbLogicalConnection(InProcessEngine10Abstract parent, IntPtr handle)
            {
                // A null parent is rejected at once.
                _parent = parent ?? throw new ArgumentNullException();
                Handle = handle;
            }

            public override string ToString()
            {
                // The handle prints as at least 8 hex digits, for example 0x1A2B prints as
                // 0x00001A2B.
                return "VDB(" + Handle.ToString("X8") + ")";
            }

            /// <summary>
            /// The method <see cref="Release"/> returns the logical connection to the engine for
            /// subsequent reuse ...
            /// </summary>
            public override void Release()
            {
                _parent.ReleaseConnection(this);
                // Zeroing the handle lets a second Release be detected and warned about instead of
                // pooling the same handle twice.
                Handle = IntPtr.Zero;
            }
        }
    }
}
