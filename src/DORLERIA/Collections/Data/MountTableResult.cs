/*
 * Outcome of a mount table operation for one collection, with Error holding any failure.
 */
using System;
using System.Resources;
using DORLERIA.Extensions;

namespace DORLERIA.Collections.Data {
    public class MountTableResult {
        public string CollectionURI;
        public string MountPath;
        public Exception Error;
    }

}
