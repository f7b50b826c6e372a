using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Communication.Interfaces.HTTP.MIF;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Implementation.Server;
using MIF;
using MIF.Converters;
using MIF.Data;

namespace Communication.Server.HTTP
{
	public class HttpServerMif : HttpServer, IMISource
	{
		private DateTime _starttime;

		/// <summary>
		/// With no segments, this returns server data plus the list of collections. Otherwise only
		/// the first segment name is used, and an unknown name throws.
		/// </summary>
		Task<MIResult> IMISource.Query(MIQuery query)
		{
			MIResult result;
			var analyzer = new MIQueryAnalyzer(query);

			result = new MIResult();
			result.Origin = GetType().Name;
			if (analyzer.NumberOfSegments == 0)
			{
				result = result
					.WithRecordSet(this.GetServerRS())
					.WithRecordSet(this.GetCollectionsRS());
			}
			else
			{
				var sname = analyzer.Names.First();
				switch (sname)
				{
					case "Connections":
						result = result
							.WithRecordSet(this.GetConnectionsRS());
						break;

					case "VirtualDirectory":
						result = result
							.WithRecordSet(this.GetVirtualDirectoriesRS());
						break;

					default:
						throw new NotSupportedException("E4093-01: HTTP server MI segment " + sname.Quote() + " was not accepted.");
				}
			}
			return Task.FromResult(result);
		}

		protected override void OnStateChanged(HttpServer00Abstract.StateBase sold, HttpServer00Abstract.StateBase snew)
		{
			base.OnStateChanged(sold, snew);
			// Registration happens twice under the same Label key, on Starting and again on
			// Running.
			if (snew is HttpServer00Abstract.Starting)
			{
				// early registration of the node to the interface for turning this node to a managed node 
				// as early as possible, and thus the starting implementation shall advertise that
				// it supports managed node interface.
				this.OnMIRegister();
			}
			else if(snew is HttpServer00Abstract.Running)
			{
				// The start time is set before re-registering, so queries from then on see it.
				this._starttime = DateTime.UtcNow;
				this.OnMIRegister();
			}
			else if (snew is HttpServer00Abstract.Final)
			{
				// no more force stopping that throws management events, simply detatch from MI 
				//  as early as possible to provide safe shutdown. If the service reloads later,
				//  the class will attach itself to MIM again.
				MIManager.Instance.UnRegister(this);
			}
		}

		private void OnMIRegister()
		{
			// since ip-of-adapter isn't constant, lets register with the label parameter
			// which was also transferred by the application-server in the creation phase.
			MIManager.Instance.Register(this, new MISourceParameters() { Key = Label });
		}

		private MIRecordSet GetCollectionsRS()
		{
			MIRecordSet rs = MIRecordSetFactory.CreateCollection
			(
				new MICollection("Connections"),
				new MICollection("VirtualDirectory")
			);

			return rs;
		}

		private MIRecordSet GetConnectionsRS()
		{
			MIRecordSet rs = MIRecordSetFactory.Create
			(
				"Connections", this.GetSessions().OfType<HttpContextLocal>().Select(this.ConvertContextToMI)
			);

			return rs;
		}

		private MIRecordSet GetVirtualDirectoriesRS()
		{
			MIRecordSet rs = MIRecordSetFactory.Create
			(
				"VirtualDirectory", this.GetRoutingEntries().Select(this.ConvertRoutingEntry)
			);

			return rs;
		}

		private MIRecordSet GetServerRS() => MIRecordSetFactory.CreateSelf(this.GetServerMI());

		private HttpServerMI GetServerMI()
		{
			var mi = new HttpServerMI();
			mi.EndPoint = this.EndPoint?.ToString();
			mi.Running = this.State is HttpServer00Abstract.Running;
			mi.ConnectionCount = ConnectionCount;
			mi.Implementation = GetType().AssemblyQualifiedName;
			// StartTime keeps its default unless the server is Running.
			if (State is HttpServer00Abstract.Running)
			{
				mi.StartTime = this._starttime;
			}
			return mi;
		}

		private HttpConnectionMI ConvertContextToMI(HttpContextLocal context)
		{
			var mi = new HttpConnectionMI();
			mi.RemoteEndPoint = context.ClientIP?.ToString();
			mi.LocalEndPoint = context.ServerIP?.ToString();
			mi.BytesReceived = context.BytesReceived;
			mi.BytesSent = context.BytesSent;
			mi.StartTime = context.StartTime;

			return mi;
		}

		private HttpVirtualDirectoryMI ConvertRoutingEntry(HttpServer00Abstract.RoutingEntry entry)
		{
			var mi = new HttpVirtualDirectoryMI();

			// An entry without a route handler leaves both type fields unset.
			Type handlertype = entry.RouteHandler?.GetType();
			if (handlertype != null)
			{
				mi.HandlerTypeName = handlertype.Name;
				mi.HandlerTypeReference = handlertype.AssemblyQualifiedName;
			}

			mi.Path = entry.Prefix;

			return mi;
		}
	}
}
