using BRIVOTEC.Components.SocketProxy.Events;
using BRIVOTEC.Components.SocketProxy.Events.Abstract;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;

namespace BRIVOTEC.Components.SocketProxy.Abstract
{
	/// <summary>
	/// 定义的代理的设备的基类
	/// <para>其相当于一个通用的类型的代理的操作设备，目的是实现HTTP的代理请求对象的操作。</para>
	/// </summary>
	public abstract class SocketProxyBase : StatefulObject, INetworkNode, ISocketProxyService
	{
		protected class Setup : StateBase { }
		protected class Ready : StateBase { }
		protected class Stopping : StateBase { }
		protected class Failed : StateBase
		{
			public Exception Error { get; }
			public DateTime TimeEntered { get; }

			public Failed(Exception error)
			{
				this.Error = error;
				this.TimeEntered = DateTime.UtcNow;
			}
		}

		protected class StartEvent : EventBase { }
		protected class SetupBeginEvent : EventBase { }
		protected class SetupCompleteEvent : EventBase { }
		protected class CleanupBeginEvent : EventBase { }
		protected class CleanupCompleteEvent : EventBase { }

		protected class StopEvent : WaitableEventBase { }
		protected class ErrorEvent : EventBase
		{
			public Exception Error { get; }

			public ErrorEvent(Exception error)
			{
				this.Error = error;
			}
		}
		protected class TickEvent : EventBase
		{
			public bool RoutingChanged;
		}
		protected class DisposeEvent : WaitableEventBase { }



		private readonly WaitableEventQueue<DisposeEvent> _disposewaiters;



		/// <summary>
		/// 定义的网络节点的地址
		/// </summary>
		public abstract NetworkAddress Address { get; }

		/// <summary>
		/// 代理使用的网络适配器类型
		/// </summary>
		public INetworkAdapter Adapter { get; }

		/// <summary>
		/// 定义的传输的数据的情况
		/// </summary>
		public int BufferSize => 4096;

		/// <summary>
		/// 定义的服务间隔的时间情况
		/// </summary>
		public Double ResolverRefreshInterval => 30.0; // Seconds 

		/// <summary>
		/// 定义的当前代理的网络服务的名称
		/// </summary>
		public string ServiceName { get; }



		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="adapter"></param>
		/// <param name="servicename"></param>
		public SocketProxyBase(INetworkAdapter adapter, string servicename)
		{
			// A null adapter is rejected here because the constructor subscribes to its events
			// below. A null servicename is accepted.
			this.Adapter = adapter ?? throw new ArgumentNullException("adapter");
			this.ServiceName = servicename;
			// Created before any handler is registered, because ProcessDispose and
			// OnEnterState(Final) both use it.
			_disposewaiters = new WaitableEventQueue<DisposeEvent>();

			/* Object setup */
			AddHandler<SetupCompleteEvent>(ProcessSetupCompleted);
			AddHandler<CleanupCompleteEvent>(ProcessCleanupComplete);
			AddHandler<DisposeEvent>(ProcessDispose);

			AddHandler<ErrorEvent>(ProcessError);
			AddHandler<TickEvent>(ProcessTick);

			// Socket and relay events are forwarded to the context carried by the event. Each such
			// event must therefore carry a non-null Context.
			AddHandler<SocketErrorEvent>(e => e.Context.SocketError(e));
			AddHandler<SocketConnectStartEvent>(e => e.Context.SocketConnectStart(e));
			AddHandler<SocketConnectCompleteEvent>(e => e.Context.SocketConnectComplete(e));
			AddHandler<SocketWriteStartEvent>(e => e.Context.SocketWriteStart(e));
			AddHandler<SocketWriteCompleteEvent>(e => e.Context.SocketWriteComplete(e));
			AddHandler<SocketReadStartEvent>(e => e.Context.SocketReadStart(e));
			AddHandler<SocketReadCompleteEvent>(e => e.Context.SocketReadComplete(e));

			AddHandler<RelayConnectStartEvent>(e => e.Context.RelayConnectStart(e));
			AddHandler<RelayWriteStartEvent>(e => e.Context.RelayWriteStart(e));
			AddHandler<RelayWriteCompleteEvent>(e => e.Context.RelayWriteComplete(e));
			AddHandler<RelayReadStartEvent>(e => e.Context.RelayReadStart(e));
			AddHandler<RelayReadCompleteEvent>(e => e.Context.RelayReadComplete(e));
			AddHandler<RelayClosedEvent>(e => e.Context.RelayClosed(e));

			this.Adapter.Tick += OnAdapterTick;
			this.Adapter.RoutingChange += OnAdapterRoutingChange;
		}


		protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(SocketProxyStateTraceFlag));
		protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(SocketProxyEventsTraceFlag));
		protected static bool ShowIO => ClassTrace.IsTraceEnabled(typeof(SocketProxyMessageTraceFlag));
		protected static bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(SocketProxyWarningsTraceFlag));
		/// <summary>
		/// Passes true directly, so these warnings are logged whether or not ShowWarnings is
		/// enabled.
		/// </summary>
		protected void Warning(string message, params object[] data) => Warning(true, message, data);


		/// <summary>
		/// 定义的析构函数的情况
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			this.Adapter.Tick -= OnAdapterTick;
			this.Adapter.RoutingChange -= OnAdapterRoutingChange;

			/* From "outside the class", this component is
			 * dead after this line.
			 */
			QueueEvent(new DisposeEvent()).WaitAndValidate();

			/* From "inside the class", we might be dead.
			 * All calls should triage based on
			 * current state
			 */
			base.Dispose(disposing);
		}





		/// <summary>
		/// 当数据包通过适配器转出来之后需要执行的操作的情况
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		IEnumerable<Message> INetworkNode.Transact(Message message)
		{
			// Stays false for any message type not matched below, which leads to the "not used"
			// warning.
			bool handled = false;

			Trace(ShowIO, $"M3970-05: ====> [{message}] ...");
			if (message is RelayMessage relay)
			{
				handled = ReceiveRelay(relay);
			}
			else
			{
				if (message is TransmissionStatusMessage status)
				{
					handled = ReceiveTransmissionStatus(status);
				}
				else if (message is NetworkStatusMessage nes)
				{
					if (nes.IsRequest)
					{
						handled = ReceiveNetworkStatusRequest(nes);
					}
					else
					{
						handled = ReceiveNetworkStatusResponse(nes);
					}
				}
			}

			if (!handled)
				Warning($"W3970-04: component [{this}] message [{message}] was not used.");

			// This is an iterator, so none of the body runs until the caller enumerates the
			// result. It never yields a reply message.
			yield break;
		}

		/// <summary>
		/// 用于发送一个指定类型的消息数据包内容。
		/// </summary>
		/// <param name="message"></param>
		protected virtual void Send(Message message)
		{
			Trace(ShowIO, $"M4052-01: <==== [{message}] ...");
			this.Adapter.Dispatch(message, null);
		}


		/// <summary>
		/// 接受传输状态
		/// </summary>
		/// <param name="status"></param>
		/// <returns></returns>
		protected virtual bool ReceiveTransmissionStatus(TransmissionStatusMessage status) => false;

		/// <summary>
		/// 接受中继数据
		/// </summary>
		/// <param name="relay"></param>
		/// <returns></returns>
		protected virtual bool ReceiveRelay(RelayMessage relay) => false;


		/// <summary>
		/// 网络层访问的响应内容的
		/// </summary>
        protected virtual bool ReceiveNetworkStatusResponse(NetworkStatusMessage nes) => false;
		
		/// <summary>
		/// 接受网络层的请求
		/// </summary>
		/// <returns></returns>
		protected virtual bool ReceiveNetworkStatusRequest(NetworkStatusMessage nes) => false;




		/// <summary>
		/// 获取当前服务是否繁忙
		/// </summary>
		bool ISocketProxyService.IsProcessing => IsProcessing;

		/// <summary>
		/// 此服务提供发送数据的方法
		/// </summary>
		/// <param name="message"></param>
		void ISocketProxyService.Send(Message message) => Send(message);

		/// <summary>
		/// 投递处理事件的情况
		/// </summary>
		/// <param name="e"></param>
		E ISocketProxyService.QueueEvent<E>(E e) => QueueEvent(e);




        /// <summary>
        /// 进入某种情况下的状态的事件
        /// </summary>
        protected override void OnEnterState(StateBase snew)
		{
			// The base call runs first so the state change is logged before any follow-up event is
			// queued.
			base.OnEnterState(snew); // Let it log, if needed

			if (snew is Stopping)
			{
				// Entering Stopping starts cleanup. Only a later CleanupCompleteEvent or
				// ErrorEvent moves the object on to Final.
				QueueEvent(new CleanupBeginEvent());
			}
			else if (snew is Final)
			{
				// Reaching Final releases every Dispose call that queued its event while stopping,
				// with no error.
				_disposewaiters.Complete(null, null);
			}
		}





		/// <summary>
		/// 处理安装完成的操作
		/// </summary>
		/// <param name="e"></param>
		private void ProcessSetupCompleted(SetupCompleteEvent e)
		{
			// Only Setup can become Ready. A late SetupCompleteEvent in any other state is only
			// reported.
			if (State is Setup)
			{
				// Ready to receive new service requests.
				SetState(new Ready());
			}
			else
			{
				ReportUnhandledEvent(e);
			}
		}


		/// <summary>
		/// 用于释放环境上下文的数据信息
		/// </summary>
		/// <param name="e"></param>
		protected void ProcessDispose(DisposeEvent e)
		{
			// When true, this event is completed later through _disposewaiters rather than at the
			// end of this method.
			bool wait = false;
			Exception error = null;

			try
			{
				if (State is Ready)
				{
					/* First, stop any background tasks */
					SetState(new Stopping());
				}
				else if (State is Initial)
				{
					// Initial and Setup have nothing to clean up and go straight to Final. This
					// event is not queued yet, so it is completed directly below.
					SetState(new Final());
				}
				else if (State is Setup)
				{
					SetState(new Final());
				}

				/* Stop any background tasks, etc. */
				if (State is Stopping)
				{
					/* Wait for clean-up to complete before continuing */
					_disposewaiters.Enqueue(e);
					// Stopping covers both a Ready object that has just begun stopping and a
					// second Dispose that arrives while cleanup runs.
					wait = true;
				}
				else if (State is Failed)
				{
					/* From here, we should be safe. */
				}
				else
				{
					// Final or any unknown state is reported. The event is still completed below,
					// so the caller does not block.
					ReportUnhandledEvent(e);
				}
			}
			catch (Exception ex)
			{
				// The error is passed to e.Complete, so Dispose's WaitAndValidate surfaces it on
				// the disposing thread.
				error = ex; // Caller will decide what to do with this
			}
			if (!wait)
			{
				// Each DisposeEvent is completed exactly once, either here or when Final completes
				// _disposewaiters.
				e.Complete(error);
			}
		}

		/// <summary>
		/// 执行对环境上下文的清理操作
		/// </summary>
		/// <param name="e"></param>
		private void ProcessCleanupComplete(CleanupCompleteEvent e)
		{
			// Only Stopping can finish cleanup. A repeat in Final is ignored, and anything else is
			// reported.
			if (State is Stopping)
			{
				SetState(new Final());
			}
			else if (State is Final)
			{
				/* We're already dead */
			}
			else
			{
				ReportUnhandledEvent(e);
			}
		}



		private void ProcessTick(TickEvent e)
		{
			OnTick(e);
		}
		private void ProcessError(ErrorEvent e)
		{
			Warning($"W4051-09: component [{this}] in state [{State}] failed [{e.Error?.GetType()?.Name}]:\n{e.Error?.Message}", e.Error);
			// A failure during Setup parks the object in Failed, where Dispose completes
			// immediately. A failure while Stopping ends in Final, which still releases dispose
			// waiters.
			if (State is Setup)
			{
				/* Moving to the "failed" state should
				 * cause any waiters to unblock, but only when
				 * they're inspecting "this" component itself.
				 */
				SetState(new Failed(e.Error));
			}
			else if (State is Stopping)
			{
				SetState(new Final());
			}
			else
			{
				ReportUnhandledEvent(e);
			}
		}

		protected override bool ShouldShowEvent(object e)
		{
			// Tick events are filtered out of the event trace.
			if (e is TickEvent)
				return false;

			return base.ShouldShowEvent(e);
		}
		protected void OnAdapterTick(object sender, EventArgs e)
		{
			// The flag is reported once and then cleared, so a routing change is seen by one tick
			// only. Changes with no tick in between collapse into one.
			QueueEvent(new TickEvent() { RoutingChanged = _routingchanged });
			_routingchanged = false;
		}

		private bool _routingchanged;
		/// <summary>
		/// Overrides must call the base method, or ticks will never report RoutingChanged.
		/// </summary>
		protected virtual void OnAdapterRoutingChange(object sender, EventArgs e)
		{
			_routingchanged = true;
		}

		protected virtual void OnTick(TickEvent e)
		{

		}
	}
}
