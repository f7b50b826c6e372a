using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORLERIA.Publications;
using Xunit;

namespace Security.Tests.DORLERIA.Publications
{
    public class TransformationRulesTests
    {
        private class Properties : Dictionary<string, string>, ITransformationContext
        {
            public string GetProperty(string name) => TryGetValue(name, out var value) ? value : null;
        }

        [Fact]
        public async Task TextReplacementRewritesTheFilesItAppliesToAndKeepsUnknownPlaceholders()
        {
            var rules = new TransformationRules();
            rules.AddRule("TextReplacements", "*.html");

            Assert.Empty(rules.GetContentTransformations(new[] { "docs", "readme.txt" }));
            var transformation = rules.GetContentTransformations(new[] { "docs", "index.html" }).Single();

            var destination = new MemoryStream();
            await transformation.Transform(new Properties { { "user", "Ann" } },
                new MemoryStream(Encoding.UTF8.GetBytes("Hi ${user}, ${unknown}")), destination);

            Assert.Equal("Hi Ann, ${unknown}", new StreamReader(new MemoryStream(destination.ToArray())).ReadToEnd());
        }

        [Fact]
        public void UnsupportedKindGivesNoTransformation()
        {
            var rules = new TransformationRules();
            rules.AddRule("Minify", "*");

            Assert.Empty(rules.GetContentTransformations(new[] { "index.html" }));
        }
    }
}
