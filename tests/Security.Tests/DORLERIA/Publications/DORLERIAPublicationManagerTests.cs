using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using Xunit;

namespace Security.Tests.DORLERIA.Publications
{
    public class DORLERIAPublicationManagerTests
    {
        class MemoryFileAccessor : IFileAccessor
        {
            public string FileName => "publications.xml";
            public bool IsOpen { get; private set; }
            public Stream Content { get; } = new MemoryStream();
            public event EventHandler FileModified { add { } remove { } }
            public Task Open(bool exclusive) { IsOpen = true; return Task.CompletedTask; }
            public Task Close() { IsOpen = false; return Task.CompletedTask; }
        }

        [Fact]
        public async Task ReportedPublicationIsFoundWithItsHistoryAndReferences()
        {
            IPublicationManager pubman = new DORLERIAPublicationManager(new MemoryFileAccessor());
            var when = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

            await pubman.Report("pub:1", PublicationEventKind.Honored, new PublicationReportParameters
            {
                Actor = "ann/ABC",
                Author = "ann/ABC",
                ManifestKind = ManifestKind.ChatConversation,
                DisplayName = "Talk",
                Timestamp = when,
                References = new List<PublicationReference> { new PublicationReference("pub:0", "reply-to") },
            });
            await pubman.Report("pub:1", PublicationEventKind.Mounted, new PublicationReportParameters { Actor = "bob/DEF", Timestamp = when.AddMinutes(1) });

            var record = await pubman.Search("pub:1");

            Assert.Equal("Talk", record.DisplayName);
            Assert.Equal("ann/ABC", record.Author);
            Assert.Equal(new[] { "Honored", "Mounted" }, record.History.OrderBy(h => h.EventTime).Select(h => h.EventKind.ToString()).ToArray());
            Assert.Equal("pub:0", record.References.Single().PublicationIdentifier);
            Assert.Null(await pubman.Search("pub:2"));
        }
    }
}
