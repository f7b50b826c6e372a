namespace DORLERIA.Collections.Abstract
{
    /// <summary>Lets clients of a workspace (such as a browser UI) report their status to it.</summary>
    public interface ICollectionManagerClients
    {
        /// <summary>Raised for each status report a client passes on.</summary>
        event ClientStatusEventHandler ClientStatusReported;
        /// <summary>Passes a client's status report to the workspace's listeners.</summary>
        void Dispatch(ClientStatusEventArgs args);
    }
}
