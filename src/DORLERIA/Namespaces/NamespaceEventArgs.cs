/*
 * Carries a namespace notification and turns it into the rooted paths a listener should be told
 * about. One constructor carries a whole change set, as NamespacePathObserver.Trigger does, and
 * the other carries a single path with an optional change and attribute name. GetNotificationPath
 * reports either the reporting containers of the change set or the single path.
 */
using DORLERIA.Changes;
using DORLERIA.Extensions;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Namespaces
{
    public class NamespaceEventArgs : EventArgs
    {
        public readonly NamespaceEventCode Code;

        public readonly ChangeSet ChangeSet;

        public readonly IEnumerable<string> Path;

        public readonly AttributeName Name;

        public readonly Change Change;

        public NamespaceEventArgs(NamespaceEventCode code, ChangeSet cset, IEnumerable<string> path = null)
        {
            Code = code;
            ChangeSet = cset;
            // The path is copied into an array here, while the other constructor keeps the
            // sequence it is given.
            Path = path?.ToArray();
        }

        public NamespaceEventArgs(NamespaceEventCode code, IEnumerable<string> path, Change change = null, 
            AttributeName name = null)
        {
            Code = code;
            Path = path;
            Change = change;
            Name = name;
        }
    }

    public static class NamespaceEventArgsExtensions
    {
        /// <summary>
        /// With neither a change set nor a path the list is empty.
        /// </summary>
        public static List<string> GetNotificationPath(this NamespaceEventArgs e)
        {
            List<string> pathlist = new List<string>();

            var cset = e.ChangeSet;
            if (cset != null)
            {
                // Collect the path to all 'reporting' containers, that is those with change
                // set content, but with no residual child change sets.
                //
                cset.Filter(f =>
                {
                    // A container that has only non-container elements is recorded and not
                    // searched further; a container that still holds containers returns true and
                    // non-containers return false.
                    if (f.Change.Kind.IsContainer())
                    {
                        if (!f.Change.Elements.Any(g => g.Kind.IsContainer()))
                        {
                            pathlist.Add(f.Path.ToRootedPath());
                            return false;
                        }
                        return true;
                    }
                    return false;
                }, false);
            }
            else
            {
                // Without a change set the event's own path is the only entry.
                var path = e.Path;
                if (path != null)
                {
                    pathlist.Add(path.ToRootedPath());
                }
            }

            return pathlist;
        }
    }
}
