using DORLERIA.Collections.Abstract;

namespace DORLERIA.Collections
{
    /// <summary>Lets clients of a workspace (such as a browser UI) report their status to it.</summary>
    public interface ICollectionManagerClients
    {
        /// <summary>Passes a client's status report to the workspace's listeners.</summary>
        void Dispatch(ClientStatusEventArgs args);
    }
}
