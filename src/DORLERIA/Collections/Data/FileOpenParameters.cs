/*
 * File open options; by default an existing file is opened read-only.
 */
using System.IO;

namespace DORLERIA.Collections.Data {

    public class FileOpenParameters {
        public FileMode Mode = FileMode.Open;
        public FileAccess Access = FileAccess.Read;

    }

}
