using System;
using Common;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Namespaces;

namespace DORLERIA.Synchronizers
{
    /// <summary>
    /// Namespace synchronization.
    /// </summary>
    public abstract class Synchronizer03Namespace
        :
        Synchronizer02Store
    {
        #region INSTALLATION

        /// <summary>
        /// Install a changeset.  This is overridable to
        /// support local states.
        /// </summary>
        /// <param name="cset"></param>
        protected override void InstallChangeSet(
            ChangeSet cset
            )
        {
            // Writes to the local tree happen on the pull task, outside the event loop.
            this.ValidateNotInEventProcessing();

            // install differences in change
            this.TraceChangeSet(
                cset,
                "M2444-09: SYNC change " + DigestFormatter.To20String(cset.ID) + " install source [" + cset.Source + "] ..."
                );

            // validate changeset source
            cset = ValidateChangeSetForNamespace(cset);

            // prepend our path to the change
            cset = cset.PrependPath(
                this.Path,
                Template.invalid
                );

            // store the change in the tail so that we do not republish
            // and the head will think this was a client change
            this.IO.Write(
                cset,
                null
                );

        }// InstallChangeSet

        /// <summary>
        /// Validate that the changeset carries a source.
        /// </summary>
        /// <param name="cset"></param>
        private ChangeSet ValidateChangeSetForNamespace(
            ChangeSet cset
            )
        {
            // A change set without a source fails the whole fetch, and the fetch pointer stays
            // where it was.
            if (cset.Source == null)
            {
                throw new Exception(
                    "E2351-01: changeset source [" + this.Store + "] did not properly tag its changeset."
                    );
            }// if

            return cset;
        }// ValidateChangeSetForNamespace
        #endregion
    }// class
}// namespace
