using System;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class PathBuilderTests
    {
        [Fact]
        public void PathParsedAndBuiltBack()
        {
            var names = PathBuilder.Parse("/docs//site\\index.html/");
            Assert.Equal(new[] { "docs", "site", "index.html" }, names);
            Assert.Equal("docs/site/index.html", names.ToPath());
            Assert.Equal("/docs/site/index.html", names.ToRootedPath());
            Assert.Equal("/", PathBuilder.Parse("/").ToRootedPath());
        }

        [Fact]
        public void CombineSkipsNullPartsAndJoinsTheirNames()
        {
            Assert.Equal("Shared/x/y", PathBuilder.Combine(null, "Shared", "x/y/"));
            Assert.Equal("/a/b/c%20d", PathBuilder.CombineURL("/a/", "b/c d", true));
        }

        [Fact]
        public void SplitPathInfoGivesNameAndContainer()
        {
            var info = "a/b/c".SplitPathInfo();
            Assert.Equal("c", info.Name);
            Assert.Equal(new[] { "a", "b" }, info.Container);
            Assert.Throws<ArgumentException>(() => "/".SplitPathInfo());
        }

        [Fact]
        public void ParseDropsTheCurrentDirectoryAndRejectsTheParentOperator()
        {
            // ChatCreateOperation parses "./name" for a chat with no template and leaves the "." to Parse.
            Assert.Equal(new[] { "x1" }, PathBuilder.Parse("./x1"));
            Assert.Equal("a/b", PathBuilder.Parse(" a/./b ").GetPath());
            Assert.Throws<ArgumentException>(() => PathBuilder.Parse("a/../b"));
        }
    }
}
