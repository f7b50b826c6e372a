using System.Collections.Generic;

namespace DORLERIA.Repositories.Data {
    /// <summary>Maintains a collection of streams associated with retention policies</summary>
    public class RetentionStreamCollection {
        /// <summary>
        /// The list starts null, not empty, until a caller assigns one.
        /// </summary>
        public List<RetentionStreamInfo> StreamInfos;
    }

}
