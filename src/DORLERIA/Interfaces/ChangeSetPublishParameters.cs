/*
 * Defines the parameter objects for publishing a change set: an abstract base that only subclasses
 * can construct, a default variant with no settings, and a snapshot variant that carries a label.
 */
using DORLERIA.Changes;
using DORLERIA.Diagnostics;
using DORLERIA.Streams;
using System;


namespace DORLERIA.Interfaces
{
    public abstract class ChangeSetPublishParameters
    {
        protected ChangeSetPublishParameters()
        {
        }
    }


    public class ChangeSetDefaultPublishParameters : ChangeSetPublishParameters
    {
        public ChangeSetDefaultPublishParameters()
        {
        }
    }

    public class ChangeSetSnapshotParameters : ChangeSetPublishParameters
    {
        public String Label;

        public ChangeSetSnapshotParameters()
        {
        }
    }
}
