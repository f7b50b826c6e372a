using System;
using System.Linq;

using Common;

using Xunit;

namespace Security.Tests.Common
{
    public class TreeTests
    {
        [Fact]
        public void IntermediateNodesExistOnlyWhileTheyLeadToAValue()
        {
            var tree = new Tree<string>();
            tree.Set(new[] { "a", "b", "c" }, "abc");
            tree.Set(new[] { "a" }, "a");

            Assert.Equal(new[] { "b" }, tree.Children(new[] { "a" }).Select(r => r.Path.Last()));
            Assert.Null(tree.Children(new[] { "a" }).Single().Value);

            tree.Set(new[] { "a", "b", "c" }, null);
            Assert.Empty(tree.Children(new[] { "a" }));
            Assert.Equal("a", tree.Get(new[] { "a" }));
        }

        [Fact]
        public void LookupsAlongAPathStartAtTheRoot()
        {
            var tree = new Tree<string>(StringComparer.OrdinalIgnoreCase);
            tree.Set(new[] { "a", "b" }, "ab");

            var along = tree.GetResultsAlong(new[] { "A", "B", "c", "d" }).ToList();
            Assert.Equal(new[] { 0, 1, 2 }, along.Select(r => r.Path.Length));
            Assert.Equal("ab", along.Last().Value);

            var depths = new System.Collections.Generic.List<int>();
            tree.ForAllAlong(new[] { "a", "b", "c" }, (depth, value) => depths.Add(depth));
            Assert.Equal(new[] { 2 }, depths);
        }

        [Fact]
        public void ClearRemovesASubtree()
        {
            var tree = new Tree<string>();
            tree.Set(new[] { "x" }, "x");
            tree.Set(new[] { "x", "y" }, "xy");
            tree.Set(new[] { "z" }, "z");

            Assert.Equal(new[] { "x", "xy" }, tree.SelfAndDescendants(new[] { "x" }).Select(r => r.Value));
            tree.Clear(new[] { "x" });
            Assert.Equal(new[] { "z" }, tree.All());
        }
    }
}
