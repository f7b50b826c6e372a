using System.Net.Sockets;

using Common; 
using Communication.Server.HTTP.Abstract; 


namespace Communication.Server.HTTP.Implementation.Context 
{ 
  /// <summary>Defines the timeout manager.</summary>
  public abstract class HttpContext020Timeouts : HttpContext010State
  {
    /// <summary>Constructs an instance.</summary>
    public HttpContext020Timeouts() { AddHandler<TimeoutEvent>(ProcessIdleTimeout); }

    /// <summary>Processes a timeout event - we need to close this.</summary>
    /// <param name="e">The time-out event.</param>
    private void ProcessIdleTimeout(TimeoutEvent e) { QueueEvent(new CloseEvent(e)); }


    /// <summary>Notifies that a state transition as taken place.</summary>
    /// <param name="sold">The old state (which is being left)/</param>
    /// <param name="snew">The new state (which is being entered)/</param>
    protected override void OnStateChanged(IoState sold, IoState snew)
    {
      // The base runs first, so Cleanup and the other hooks have run before the timer is cleared.
      base.OnStateChanged(sold, snew);

      // Clearing the timer on entering Final stops a late timeout from queueing an event on a
      // machine that is being disposed.
      if (snew is Final) ClearContextTimer();
    } // ..OnStateChanged

       
    /// <summary>Enables/disbles idle-timer.</summary>
    /// <param name="enable">Indicates to eenable/disable idle timer.</param>
    protected override void EnableIdleTimer(bool enable) 
    {
      // Enabling sets the idle timer; false clears any running timer.
      if (enable && HttpContextLocal.DisabledConnectionIdleTimeout == false) 
      {
        // The long idle timeout is used for every request.
        SetContextTimer(HttpContextLocal.ConnectionIdleTimeoutLong);
      } // ..if
      else if (!enable) ClearContextTimer();

    } // ..EnableIdleTimer


    /// <summary>Sets a new context timer - cancels any current timer.</summary>
    /// <param name="timeout">The new timeout in seconds.</param>
    protected void SetContextTimer(double timeout)
    {
      TraceDebug(ShowTimers, "M4554-16: timeout " + timeout.ToString("0.000") + "s set.");
      // The context itself is the timer key, so setting a new timeout replaces any earlier one for
      // this context.
      this.S.Timers.SetTimeout(this, timeout, OnTimerElapsed);
    } // ..SetContextTimer

    /// <summary>Clears the timeout for the current context.</summary>
    protected void ClearContextTimer()
    {
      // Logs the clear only if CancelTimeout returns true.
      if(this.S.Timers.CancelTimeout(this)) TraceDebug(ShowTimers, "M4554-16: timeout cleared.");
    } // ..ClearContextTimer


    /// <summary>Processes a context timeout by injecting an event into the queue</summary>
    void OnTimerElapsed() { QueueEvent(new TimeoutEvent()); }
  } // ..HttpContext020Timeouts
} // ..Implementation.Context
