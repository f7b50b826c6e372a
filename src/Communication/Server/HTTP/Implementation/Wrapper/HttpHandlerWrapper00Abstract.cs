using System.Web;
using Communication.Interfaces;
using Common;

namespace Communication.Server.HTTP.Implementation.Wrapper
{
}
