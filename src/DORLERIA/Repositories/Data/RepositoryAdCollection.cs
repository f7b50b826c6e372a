using System;
using System.Collections.Generic;

namespace DORLERIA.Repositories.Data {

    /// <summary>
    /// Results of one ad fetch from Source. Error and Results are separate fields, and both start
    /// null.
    /// </summary>
    public class RepositoryAdCollection {
        /// <summary>Gets or sets the exception thrown while processing repository ad responses.</summary>
        public Exception Error;

        /// <summary>Gets or sets the collection of ad results processed.</summary>
        public List<RepositoryAdResult> Results;

        /// <summary>Gets or sets the source of the ad.</summary>
        /// <remarks>This may be a web URL or special value for cached or embedded ads.</remarks>
        public string Source;
    }
}
