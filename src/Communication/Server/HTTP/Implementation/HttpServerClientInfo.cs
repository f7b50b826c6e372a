using Communication.Interfaces.HTTP;

namespace Communication.Server.HTTP.Implementation
{
}
