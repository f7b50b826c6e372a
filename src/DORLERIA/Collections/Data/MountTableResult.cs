using System;
using System.Resources;
using DORLERIA.Data;
using DORLERIA.Extensions;
using Common.Extensions;
using DORLERIA.Expressions;

namespace DORLERIA.Collections.Data {
    /// <summary>
    /// Outcome of one mount table operation; Error is set when it failed.
    /// </summary>
    public class MountTableResult {
        public string CollectionURI;
        public string MountPath;
        public Exception Error;
    }

}
