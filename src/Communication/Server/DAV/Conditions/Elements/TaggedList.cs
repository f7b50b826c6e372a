/*
 * A top-level list tied to a resource state token. Extend copies a NoTagList's children in rather
 * than nesting the list itself. ToString prefixes the resource.
 */
using System;

namespace Communication.Server.DAV.Conditions.Elements
{
    public sealed class TaggedList : TopLevelList
    {
        public StateToken Resource { get; private set; }

        public String[] Path { get; set; }

        public TaggedList(StateToken resource)
        {
            Resource = resource;
        }

        public TaggedList Extend(NoTagList e)
        {
            _elements.AddRange(e.Elements);
            return this;
        }

        public override string ToString()
        {
            return (Resource?.ToString()) + " " + base.ToString();
        }
    }
}
