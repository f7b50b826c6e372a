using Common;
using Communication.Interfaces;
using Communication.Server.HTTP;

using Xunit;

namespace Security.Tests.Communication
{
    public class WebSessionTests
    {
        /// <summary>
        /// The session manager as a program derives it: its sessions are BasicWebSession.
        /// </summary>
        private class Manager : BasicWebSessionManager
        {
            protected override IWebBrowserSession CreateSession(byte[] id) => new BasicWebSession(this, id);
        }

        [Fact]
        public void SessionIsCreatedAndFoundAgain()
        {
            var manager = new Manager();
            var session = manager.CreateAnonymous(null);

            Assert.True(session.IsActive);
            Assert.Same(session, manager.Lookup(session.ID));
        }

        private class PasswordContext : IPasswordAuthenticationContext
        {
            public string Opaque { get; set; }
        }

        [Fact]
        public void PasswordLoginKeysTheSessionAndOtherContextsAreRefused()
        {
            var manager = new Manager();
            var login = new byte[32];
            login[0] = 7;

            var session = manager.CreateAuthenticated(new PasswordContext { Opaque = Base32Encoding.GetString(login) });

            Assert.Equal(login, session.SessionIdentifier);
            Assert.Same(session, manager.Lookup(session.ID));
            Assert.Null(manager.CreateAuthenticated(new PasswordContext { Opaque = "1!" }));
            Assert.Null(manager.CreateAuthenticated("not a context"));
        }

        [Fact]
        public void UnknownOrMalformedIdFindsNoSession()
        {
            var manager = new Manager();
            var other = new Manager().CreateAnonymous(null);

            Assert.Null(manager.Lookup(other.ID));
            Assert.Null(manager.Lookup("not an id!"));
        }
    }
}
