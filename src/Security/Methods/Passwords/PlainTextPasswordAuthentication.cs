/*
 * Collects a user name and then a password as two successive Process messages, returning null for
 * each. After the second message IsReady is true, and a third call throws. The user name is
 * decoded as UTF-8. The password is handed out through a PlainTextPasswordKeyHandle that wraps a
 * delegate returning the stored bytes.
 */
using Common;
using System;
using System.Diagnostics;
using System.Text;
using Security.Handles;
using Security.Interfaces.Authentication;
using Security.Interfaces;

namespace Security.Methods.Passwords
{
    public class PlainTextPasswordAuthentication : IAuthenticationContextWithPassword
    {
        /// <summary>
        /// Starts at initial, the enum's default, because the constructor never sets it.
        /// </summary>
        private State _state;
        private byte[] _username;
        private byte[] _password;
        private IServiceProvider _sp;
        private readonly object _requestor;
        public bool IsReady => (_state == State.ready);
        public object Requestor => _requestor;
        public PlainTextPasswordAuthentication(IServiceProvider sp, object requestor)
        {
            _sp = sp;
            _requestor = requestor;
        }
        public override string ToString()
        {
            return GetType().Name + "(" + _sp + ", " + _requestor + ")";
        }
        [Conditional("VERBOSE")]
        private void Trace(string format, params object[] args)
        {
            Log.Debug("[" + GetType().Name + "] " + format, args);
        }
        /// <exception cref="InvalidOperationException">May be thrown.</exception>
        public byte[] Process(byte[] m)
        {
            if (_state == State.initial)
            {
                // The buffer reference is stored without copying, so later changes made by the
                // caller show through.
                _username = m;
                SetState(State.password);
            }
            else if (_state == State.password)
            {
                _password = m;
                SetState(State.ready);
            }
            else
            {
                throw new InvalidOperationException();
            }
            return null;
        }
        public byte[] DeriveKey(byte[] arbitrator)
        {
            throw new NotSupportedException();
        }
        public string GetUserName()
        {
            // Throws before the first Process call, because _username is still null.
            return Encoding.UTF8.GetString(_username);
        }
        public IKeyHandle GetPassword()
        {
            // The delegate reads _password each time it is invoked, not when the handle is
            // created.
            return new PlainTextPasswordKeyHandle(() => GetPasswordSafe());
        }
        public object GetService(Type serviceType)
        {
            // This context offers no services; every lookup returns null.
            return null;
        }
        private void SetState(State snew)
        {
            _state = snew;
        }
        private byte[] GetPasswordSafe()
        {
            return _password;
        }
        private enum State
        {
            initial,
            password,
            ready,
        }
    }
}
