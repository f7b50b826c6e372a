/*
 * Builds Change objects from a path given as a string or as a list of segments. Most helpers split
 * the path into a leaf name and a container, then create a Change for the leaf with a Template
 * kind or a ChangeRadical. File, Attribute and Directory also set content and times, and the
 * container is passed to PrependPath last. Delete over segments instead nests the changes itself,
 * and CreateChangeSet returns an empty ChangeSet with a random ID.
 */
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Extensions;
using Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA
{
    public static class ChangeSetFactory
    {
        public static ChangeSet CreateChangeSet()
        {
            return new ChangeSet().WithRandomID();
        }

        public static Change Change(IEnumerable<string> pe, ChangeRadical r)
        {
            var pif = new PathInfo(pe);
            return new Change(pif.Name, r).PrependPath(pif.Container);
        }

        public static Change Change(IEnumerable<string> pe, Template kind)
        {
            var pif = new PathInfo(pe);
            return new Change(pif.Name, kind).PrependPath(pif.Container);
        }

        public static Change Change(string name, ChangeRadical r)
        {
            return new Change(name, r);
        }

        public static Change Directory(string rn, DateTime? changetime=null)
        {
            var i = rn.SplitPathInfo();

            return new Change(i.Name, Template.directory)
                .WithChangeTime(changetime)
                .PrependPath(i.Container);
        }

        public static Change File(string rn, object? content=null, DateTime? changetime = null, DateTime? incarnation=null)
        {
            // Content that carries its own times wins: when it implements IProvideChangeTime, its
            // ChangeTime and Incarnation replace both arguments, even ones the caller passed
            // explicitly.
            if (content is IProvideChangeTime p)
            {
                changetime = p.ChangeTime;
                incarnation = p.Incarnation;
            }

            var i = rn.SplitPathInfo();

            return new Change(i.Name, Template.file)
                .WithContent(content)
                .WithIncarnation(incarnation)
                .WithChangeTime(changetime)
                .PrependPath(i.Container);
        }

        public static Change Delete(string rn)
        {
            var i = rn.SplitPathInfo();

            return new Change(i.Name, Template.delete)
                .PrependPath(i.Container);
        }

        public static Change Delete(IEnumerable<string> path)
        {
            // Walks the segments from leaf to root so each step can wrap the change built so far.
            // For segments a, b, c the loop makes a delete for c, wraps it in Any("b"), then wraps
            // that in Any("a"). Only the leaf is deleted and the outer segments act as plain
            // containers. An empty sequence returns null.
            Change result=null;

            foreach (var name in path.Reverse())
            {
                if (result == null)
                {
                    result = new Change(name, Template.delete);
                }
                else
                {
                    result = Any(name).WithElement(result);
                }
            }

            return result;
        }

        public static Change Attribute(string rn, object? content = null)
        {
            var i = rn.SplitPathInfo();

            return new Change(i.Name, Template.attribute)
                .WithContent(content)
                .PrependPath(i.Container);
        }
  
        public static Change Attribute(AttributeName aname, object? content = null)
        {
            // Uses the attribute name's PathName as the path string, so it goes through the same
            // split as the string overload.
            return Attribute(aname.PathName, content);
        }

        public static Change Any(string rn, Template kind=Template.invalid)
        {
            var i = rn.SplitPathInfo();

            // Template.invalid is the "not given" default and is mapped to Template.any, so this
            // helper cannot produce a change of kind invalid.
            kind = kind == Template.invalid ? Template.any : kind;

            return new Change (i.Name, kind)
                .PrependPath(i.Container);
        }

        internal static Change Change(PathInfo path, ChangeRadical r)
        {
            return new Change(path.Name, r).PrependPath(path.Container);
        }
   }
}
