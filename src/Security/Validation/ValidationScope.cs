using System;
using System.Threading;

namespace Security.Validation
{
	/// <summary>
	/// A scope for validation of objects. Scopes can be nested.
	/// </summary>
	public class ValidationScope : IDisposable
	{
		/// <summary>
		/// Return the currently active scope for the invoking thread.
		/// </summary>
		public static ValidationScope Current
		{
			// Scopes are per thread, so this is null on any thread that has not opened one.
			get { return _current.Value; }
		}
		/// <summary>
		/// Set up a scope for the invoking thread.
		/// </summary>
		public ValidationScope()
		{
			// push to previous scope
			_previous = _current.Value;
			// The constructor pushes this scope. Scopes must be disposed in reverse order of
			// creation on the same thread, or Current is restored to the wrong scope.
			_current.Value = this;
		}
		/// <summary>
		/// Restore any previously active scope.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Internal disposer.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				// The flag turns a second Dispose into a no-op, so the stack is never popped
				// twice.
				_disposed = true;
				// pop to previous scope
				_current.Value = _previous;
			}
		}
		/// <summary>
		/// Raised when the a sequence of cryptographic operations exposes an untrusted key.
		/// Objects propagating cryptographic operations request untrusted handling permission; the first object able to do so cause the event to be raised.
		/// </summary>
		public event ValidationEventHandler ValidateUntrustedKey;
		/// <summary>
		/// Trigger a ValidateUntrustedKey event immediately if a scope is established.
		/// </summary>
		/// <param name="e"></param>
		internal static void TriggerUntrustedKeyEvent(ValidationEventArgs e)
		{
			// With no scope open this does nothing, and e.AllowTrust keeps whatever value it
			// started with.
			if (Current != null)
				Current.DispatchUntrustedKeyEvent(e);
		}
		/// <summary>
		/// Raise the ValidateUntrustedKey event.
		/// </summary>
		private void DispatchUntrustedKeyEvent(ValidationEventArgs e)
		{
			// The innermost handler runs first. While AllowTrust stays false, the event moves
			// outward to enclosing scopes, so the first handler that allows trust stops
			// propagation.
			if (ValidateUntrustedKey != null)
				ValidateUntrustedKey(this, e);
			// dig up the hierarchy if we are being asked to trust but the handler is declining
			if (!e.AllowTrust && _previous != null)
				_previous.DispatchUntrustedKeyEvent(e);
		}
		/// <summary>
		/// The currently active scope for the invoking thread.
		/// </summary>
		static ThreadLocal<ValidationScope> _current = new ThreadLocal<ValidationScope>();
		/// <summary>
		/// Reference to potentially nested scope, retained for restoration upon Dispose.
		/// </summary>
		ValidationScope _previous;
		/// <summary>
		/// True if the instance has been disposed.
		/// </summary>
		bool _disposed;
	}
}
