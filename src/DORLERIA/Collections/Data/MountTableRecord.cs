/*
 * One mount table row, with its mount state and any error message. Repositories is a list here,
 * while MountManagerDataSet keeps it in one string column.
 */
using System;
using System.Collections.Generic;

namespace DORLERIA.Collections.Data {
    public class MountTableRecord {
        public string CollectionURI;
        public string MountPath;
        public List<string> Repositories;
        public string UserName;
        public int Sequence;
        public string ManifestKind;
        public MountMode MountMode;
        public MountState MountState;
        public string MachineName;
        public string ErrorMessage;
        public DateTime FirstMounted;
        public string DisplayName;
        public string Description;
        public string ActorUserName;

        /// <summary>
        /// Shallow copy; the Repositories list is shared.
        /// </summary>
        public MountTableRecord Clone() => (MountTableRecord)this.MemberwiseClone();
    }

}
