/*
 * Carries the label to give a snapshot when it is created.
 */
using System;

namespace DORLERIA.Interfaces
{
    public class SnapshotCreateParameters
    {
        public String   Label;
    }
}
