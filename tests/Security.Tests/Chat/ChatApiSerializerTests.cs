using System;

using Applications.Chat.Data;
using Applications.Chat.Serialization;

using Xunit;

namespace Security.Tests.Chat
{
    /// <summary>
    /// The chat API's JSON: a command names its class in "$type" (a suffix of the full name is enough), and
    /// only the classes of the chat's interface type set can be named.
    /// </summary>
    public class ChatApiSerializerTests
    {
        [Fact]
        public void ACommandNamedByItsShortTypeNameIsReadAndAClassOutsideTheApiIsRefused()
        {
            var serializer = new ChatApiSerializer();

            var command = Assert.IsType<ChatReadCommand>(serializer.Deserialize(
                "{\"$type\":\"ChatReadCommand\",\"Action\":\"contact-listing\",\"LogicalPath\":\"@/contacts\"}"));
            Assert.Equal("contact-listing", command.Action);
            Assert.Equal("@/contacts", command.LogicalPath);

            var error = Assert.ThrowsAny<Exception>(() => serializer.Deserialize("{\"$type\":\"System.IO.FileInfo\",\"FileName\":\"x\"}"));
            Assert.Contains("E4066-08", error.ToString());
        }
    }
}
