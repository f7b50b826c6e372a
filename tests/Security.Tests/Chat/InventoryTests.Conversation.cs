using System.Linq;
using System.Threading;

using Newtonsoft.Json.Linq;

using Xunit;

namespace Security.Tests.Chat
{
    /// <summary>A conversation through CHAT_POST: its author posts in it, a participant mounts it and reads the posting.</summary>
    public partial class InventoryTests
    {
        [Fact]
        public void AParticipantMountsAConversationAndReadsItsAuthorsPosting()
        {
            using (var shell = Start())
            {
                var upn = CreateAndSignIn(shell, "ivy");
                Run(shell, "publish -u");
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");

                CreateAndSignIn(shell, "hal");
                var conversation = "\"CollectionTemplate\":\"ChatConversation\",\"LogicalName\":\"halconv\",\"CreateIf\":true,\"Properties\":{\"DisplayName\":\"hal and ivy\",\"AccessControl\":{\"Entries\":[{\"UserName\":\"" + upn + "\",\"Permission\":\"participant\"}]}}";
                var uri = (string)Done("{\"$type\":\"ChatCreateCommand\",\"Action\":\"validate\"," + conversation + "}", "ChatCreateResult")["Items"].First()["CollectionURI"];
                Done("{\"$type\":\"ChatCreateCommand\",\"Action\":\"mount\",\"CollectionURI\":\"" + uri + "\"," + conversation + "}", "ChatCreateResult");
                Done("{\"$type\":\"ChatWriteCommand\",\"Action\":\"chat-item\",\"LogicalPath\":\"/Conversations/halconv\",\"Content\":\"hello ivy, from hal\"}", "ChatWriteResult");
                Done("{\"$type\":\"ChatStatusCommand\",\"Action\":\"user-logout\"}", "SessionStatusResult");

                // the participant opens the conversation from its manifest on his channel (the chat page's ConversationOpen)
                SignIn(shell, "ivy");
                JToken listed = null;
                Assert.True(SpinWait.SpinUntil(() => (listed = Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"message-listing\"}", "MessageCollection")["Items"].Single()["Messages"].FirstOrDefault(m => (string)m["DisplayName"] == "hal and ivy")) != null, 30000));
                var status = Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"conversation-status\",\"LogicalPath\":\"/" + (string)listed["WorkspaceURI"] + "\"}", "CollectionStatus")["Items"].First();
                Assert.Equal(uri, (string)status["CollectionURI"]);
                var mount = (string)Done("{\"$type\":\"ChatCreateCommand\",\"Action\":\"mount\",\"CollectionURI\":\"" + uri + "\",\"CollectionTemplate\":\"ChatConversation\"}", "ChatCreateResult")["Items"].First()["PresentationPath"];
                // her mount opens hal's conversation: it does not publish it again under her name (her listing's Sent)
                var messages = Done("{\"$type\":\"ChatReadCommand\",\"Action\":\"message-listing\"}", "MessageCollection")["Items"].Single()["Messages"];
                Assert.DoesNotContain(messages, m => (string)m["CollectionURI"] == uri && (string)m["MessageDisposition"] != "Received");

                JToken posting = null;
                Assert.True(SpinWait.SpinUntil(() => (posting = Done("{\"$type\":\"ChatReadCommand\",\"LogicalPath\":\"" + mount + "\"}", "ChatReadResult")["Items"].First()["Items"].FirstOrDefault(i => (string)i["Template"] == "directory")) != null, 30000), "the author's posting did not reach the participant");
                Assert.StartsWith("hal/", (string)posting["Author"]);
                Assert.Contains("hello ivy, from hal", Run(shell, "cat " + mount + "/" + (string)posting["Name"] + "/body.html"));
            }
        }
    }
}
