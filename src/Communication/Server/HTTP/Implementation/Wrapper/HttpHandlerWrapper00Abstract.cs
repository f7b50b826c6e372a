using System.Web;

namespace Communication.Server.HTTP.Implementation.Wrapper
{
}
