using System;

using Applications.Chat;
using Applications.Chat.Data;
using Applications.Chat.Operations;
using Applications.Chat.Operations.Implementation;

using Xunit;

namespace Security.Tests.Chat
{
    public class OperationFactoryTests
    {
        [Fact]
        public void EachCommandTypeGetsItsOperationAndAnUnknownOneIsRefused()
        {
            var server = new ChatServer();
            var map = new (object, Type)[]
            {
                (new ChatCreateCommand(), typeof(ChatCreateOperation)),
                (new ChatStatusCommand(), typeof(ChatStatusOperation)),
                (new ChatReadCommand(), typeof(ChatReadOperation)),
                (new ChatWriteCommand(), typeof(ChatWriteOperation)),
                (new ChatManifestCommand(), typeof(ChatManifestOperation)),
                (new SearchCommand(), typeof(SearchOperation)),
                (new SecurityCommand(), typeof(ChatSecurityOperation)),
                (new ChatWalletCommand(), typeof(WalletOperation)),
                (new MountCommand(), typeof(MountOperation)),
                (new RepositoryVoucherCommand(), typeof(RepositoryVoucherOperation)),
            };
            foreach (var (command, operation) in map)
            {
                Assert.IsType(operation, OperationFactory.Create(server, command));
            }
            var error = Assert.Throws<NotSupportedException>(() => OperationFactory.Create(server, new UIStatusIndication()));
            Assert.StartsWith("E4383-10:", error.Message);
        }
    }
}
