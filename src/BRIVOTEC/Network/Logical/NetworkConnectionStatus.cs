namespace BRIVOTEC.Network.Logical
{
/// <summary>
/// An instance of this class represents the status of a communication connection.
/// </summary>
public class NetworkConnectionStatus
{
    /// <summary>
    /// Number of active connections.
    /// </summary>
    public int ActiveConnections;
        
    /// <summary>
    /// Addresses of hosts with which we are communicating.
    /// </summary>
    public string[] ActiveEndpoints;
}
}
