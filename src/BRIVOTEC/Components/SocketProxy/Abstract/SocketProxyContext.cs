using System.Collections.Generic;
using BRIVOTEC.Components.SocketProxy.Events;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;
using BRIVOTEC.Diagnostics;
using Common;
using Common.Stateful;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace BRIVOTEC.Components.SocketProxy.Abstract
{
	/// <summary>
	/// 用于管理生成的HTTP的处理的上下文对象的基类
	/// </summary>
	internal abstract class SocketProxyContext : ISocketProxyContext
	{
		/// <summary>
		/// Service that owns the event queue; QueueEvent forwards every event to it.
		/// </summary>
		protected ISocketProxyService Parent { get; }

		public SocketProxyContext(ISocketProxyService parent)
		{
			this.Parent = parent;
		}

		/// <summary>
		/// Virtual so a derived context can switch on a different trace flag. The flag is read on
		/// each access, so toggling tracing takes effect at once.
		/// </summary>
		protected virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(SocketProxyIOTraceFlag));
		protected bool ShowVerbose => false;

		/// <summary>
		/// In non-DEBUG builds the compiler drops calls to this method, including evaluation of
		/// their arguments. Interpolated trace messages therefore cost nothing in release builds.
		/// </summary>
		[Conditional("DEBUG")]
		protected void Trace(bool condition, string message)
		{
			if (condition)
				Log.Create(LogSeverity.network)
					.WithHeader("[{0,-30}] {1}", this, message)
					.Submit();
		}
		/// <summary>
		/// Not conditional, unlike Trace. Warnings are logged in every build whenever the condition
		/// is true.
		/// </summary>
		protected void Warning(bool condition, string message, params object[] data)
		{
			if (condition)
				Log.Create(LogSeverity.warning)
					.WithHeader("[{0,-30}] {1}", this, message)
					.WithData(data)
					.Submit();
		}

		/// <summary>
		/// By default a context has no relay streams to report.
		/// </summary>
		public virtual IEnumerable<object> GetRelayStreams()
		{
			yield break;
		}

		public void Dispose()
		{
			Dispose(true);
			// Dispose(bool) has already run, so the finalizer is not needed.
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		public virtual void SocketError(SocketErrorEvent e)
		{
			// By default we do not do anything with this event
		}

		/// <summary>
		/// 向网络中发送  SocketConnectEvent
		/// </summary>
		/// <param name="e"></param>
		public virtual void SocketConnectStart(SocketConnectStartEvent e)
		{
		}

		/// <summary>
		/// 接受 SocketConnectEvent 项目
		/// </summary>
		/// <param name="e"></param>
		public virtual void SocketConnectComplete(SocketConnectCompleteEvent e)
		{
		}


		/// <summary>
		/// 向网络发送数据包
		/// </summary>
		/// <param name="e"></param>
		public abstract void SocketWriteStart(SocketWriteStartEvent e);

		/// <summary>
		/// 接受网络的数据响应包
		/// </summary>
		/// <param name="e"></param>
		public abstract void SocketWriteComplete(SocketWriteCompleteEvent e);


		/// <summary>
		/// 需要从网络中读取数据包的行为
		/// </summary>
		/// <param name="e"></param>
		public abstract void SocketReadStart(SocketReadStartEvent e);

		/// <summary>
		/// 读取完毕数据包的响应的行为
		/// </summary>
		/// <param name="e"></param>
		public abstract void SocketReadComplete(SocketReadCompleteEvent e);



		/// <summary>
		/// 向网络中发送RelayConnectEvent包
		/// </summary>
		/// <param name="e"></param>
		public virtual void RelayConnectStart(RelayConnectStartEvent e)
		{
		}


		/// <summary>
		/// 发送响应包的起始标识
		/// </summary>
		/// <param name="e"></param>
		public abstract void RelayWriteStart(RelayWriteStartEvent e);

		/// <summary>
		/// 发送响应包的结束标识
		/// </summary>
		/// <param name="e"></param>
		public abstract void RelayWriteComplete(RelayWriteCompleteEvent e);


		/// <summary>
		/// 读取响应包的起始表示
		/// </summary>
		/// <param name="e"></param>
		public abstract void RelayReadStart(RelayReadStartEvent e);

		/// <summary>
		/// 读取响应包的结束标识
		/// </summary>
		/// <param name="e"></param>
		public abstract void RelayReadComplete(RelayReadCompleteEvent e);


		/// <summary>
		/// 中继的连接关闭的事件
		/// </summary>
		/// <param name="e"></param>
		public virtual void RelayClosed(RelayClosedEvent e)
		{
		}

		/// <summary>
		/// 排队发送一个数据包出去
		/// </summary>
		/// <param name="e"></param>
		protected T QueueEvent<T>(T e)
		{
			// Return what the parent handed back rather than the argument, so callers work with
			// the instance that was actually queued.
			e = Parent.QueueEvent(e);

			return e;
		}
	}
}
