/*
 * Runs a simulator driver as a small state machine on the StatefulObject event queue. Start queues
 * a start event: from Initial the object enters Starting, which launches StartWork, and start
 * events arriving while Starting wait in a queue. StartWork builds and starts a driver from the
 * configuration, then reports back by queuing a started or error event, so every state change
 * happens in an event handler. Reaching Running completes the waiting starts, and reaching Failed
 * completes them with the error.
 */
using System;
using System.Threading.Tasks;
using BRIVOTEC.Contingent;

using Common;
using Common.Stateful;

using CUBE4744.Simulation;

using System.Security.Cryptography.X509Certificates;

namespace CUBE4744.Monitoring
{
    internal class ContingentSimulatorWrapper : StatefulObject, IContingentSimulator
    {
        private readonly WaitableEventQueue<StartEvent> _startwaiters;

        public ContingentSimulatorConfiguration Configuration { get; set; }

        public IContingentManifest Manifest { get; set; }

        public ContingentSimulatorWrapper()
        {
            _startwaiters = new WaitableEventQueue<StartEvent>();
            AddHandler<StartEvent>(ProcessStart);
            AddHandler<StartedEvent>(ProcessStarted);
            AddHandler<ReadyEvent>(ProcessReady);
            AddHandler<ErrorEvent>(ProcessError);
        }

        protected override bool ShowEvents { get { return true; } }

        public Task Start() { return QueueEvent(new StartEvent()).Task; }

        public Task Stop() { return QueueEvent(new StopEvent()).Task; }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            switch (snew)
            {
                case Starting _:
                    // StartWork is not awaited; it catches its own exceptions and reports through
                    // queued events instead.
                    StartWork();
                    break;
                case Running _:
                    _startwaiters.Complete();
                    break;
                case Failed f:
                    _startwaiters.Complete(f.Error);
                    break;
            }
        }

        private class Starting : StateBase
        {
        }

        private void ProcessStart(StartEvent e)
        {
            bool success = false;

            Exception error = null;

            try
            {
                // Initial moves to Starting first, so the same event then falls into the Starting
                // branch and is queued.
                if (State is Initial)
                {
                    SetState(new Starting());
                }

                if (State is Starting)
                {
                    success = _startwaiters.Enqueue(e);
                }
                else if (State is Running)
                {
                    // nothing to do
                }
                else
                {
                    // Failed and Final land here, so a failed wrapper can't be started again.
                    throw new InvalidOperationException("E4778-14: can not start in state [" + State + "].");
                }
            }
            catch (Exception x)
            {
                error = x;
            }

            // Events that were not queued are completed at once: with a null error when already
            // Running, or with the caught exception.
            if (!success)
                e.Complete(error);
        }

        private class Running : StateBase
        {
        }

        private class Failed : StateBase
        {
            public Failed(Exception error)
            {
                Error = error;
            }

            public Exception Error { get; }
        }

        private void ProcessStarted(StartedEvent e)
        {
            if (State is Starting)
            {
                SetState(new Running());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessReady(ReadyEvent e)
        {
            if (State is Starting)
            {
                SetState(new Running());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessError(ErrorEvent e)
        {
            // Any other state, Running included, moves to Failed; a second error while Failed is
            // only reported, so the first error is kept.
            if (State is Failed || State is Final)
            {
                ReportUnhandledEvent(e);
            }
            else
            {
                SetState(new Failed(e.Error));
            }
        }

        private class StartEvent: WaitableEventTaskBase<int>
        {

        }

        private class StartedEvent : EventBase
        { }

        private class ReadyEvent : EventBase
        { }

        private async Task StartWork()
        {
            IContingentSimulatorDriver driver;

            try
            {
                // A configuration set by the caller wins; otherwise the manifest's configuration
                // is stored back into Configuration. Manifest must be set, or the resulting
                // exception ends in Failed through the catch.
                ContingentSimulatorConfiguration configuration = Configuration = Configuration ?? Manifest.SimulatorConfiguration;

                if (configuration == null)
                    throw new NotSupportedException("E4778-17: simulator not supported.");

                Trace(true, "M4778-19: CUBE contingent simulator configuration:", Configuration.ToDebugString(), Configuration.Parameters?.ToDebugString(), Manifest.ToDebugString());
            
                // A runtime type reference is resolved and instantiated through its parameterless
                // constructor; the result must implement the driver interface.
                if (Configuration.RuntimeTypeReference != null)
                {
                    Type simtype;

                    if (PartialTypeResolver.TryResolve(Configuration.RuntimeTypeReference, null, out simtype))
                    {
                        object something = Activator.CreateInstance(simtype);
                        if (something is IContingentSimulatorDriver somedriver)
                        {
                            driver = somedriver;
                        }
                        else
                        {
                            throw new NotSupportedException("E4778-20: CUBE contingent simulator [" + simtype.Name + "] does not support interface.");
                        }
                    }
                    else
                    {
                        throw new ArgumentException("E4778-19: simulator runtime class [" + Configuration.RuntimeTypeReference + "] was not found.");
                    }
                }
                else if (Configuration.Executable != null)
                {
                    throw new NotImplementedException("TODO: simulator executable");
                }
                else
                {
                    throw new NotSupportedException("E4778-18: simulator configuration incomplete.");
                }

                // The driver gets the manifest's contingent name, endpoints and parameters before
                // Start is awaited.
                driver.ContingentName = Manifest.ContingentName;

                foreach (var ep in Manifest.EndPoints)
                    driver.EndPoints.Add(ep);

                driver.SetParameters(Configuration.Parameters);

                Trace(true, LogSeverity.highlight, "M4778-21: CUBE simulator [" + driver + "] starting ...");

                await driver.Start();

                // Queued rather than setting the state directly, so the switch to Running happens
                // in the event handler.
                QueueEvent(new StartedEvent());
            }
            catch (Exception ex)
            {
                // Any failure in resolving, configuring or starting the driver becomes an error
                // event that moves the wrapper to Failed.
                QueueEvent(new ErrorEvent(ex));
            }
        }

        private class StopEvent: WaitableEventTaskBase<int>
        { }

        private class ErrorEvent : EventBase
        {
            public readonly Exception Error;
            public ErrorEvent(Exception error) { Error = error; }
        }
    }
}
