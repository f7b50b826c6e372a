using System;
using System.Collections.Generic;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class ObjectDebugFormatterTests
    {
        public class Sample
        {
            public string Name { get; set; } = "a\nb";
            public int Count { get; set; } = 255;
            public string Missing { get; set; }
            public bool Off { get; set; }
            public List<string> Tags { get; set; } = new List<string> { "x" };
            public string Broken => throw new InvalidOperationException("E1-08: getter failed.");
        }

        [Fact]
        public void ToDebugStringListsMembersAsAnExtension()
        {
            var text = new Sample().ToDebugString();
            Assert.Contains("\"a(LF)b\"", text);
            Assert.Contains("0x000000FF (255)", text);
            Assert.Contains("# E1-08: getter failed.", text);
            Assert.Contains("String", text.Substring(text.IndexOf("Tags")));
            Assert.DoesNotContain("Missing", text);
            Assert.DoesNotContain("Off", text);
            Assert.Equal("", ObjectDebugFormatter.ToDebugString(null));
        }
    }
}
