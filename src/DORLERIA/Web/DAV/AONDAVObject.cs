/*
 * Holds the state of one resolved DAV resource: kind flags, times, names, path, size, and a Change
 * with its statistics. CollectionURI and Projector are read through Collection and are null when
 * no collection is set.
 */
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.FileSystems;
using Common;
using Communication.Interfaces;
using Communication.Interfaces.DAV;
using Communication.Server.DAV;
using System;
using System.IO;

namespace DORLERIA.Web.DAV
{
    public class AONDAVObject : IDAVObject, IAONDAVObject
    {
        public bool IsCollection { get; set; }
        public bool IsRoot { get; set; }
        public bool IsFile { get; set; }
        /// <summary>
        /// True when any of the three kind flags is set. A resource with none of them counts as
        /// missing, which the XML converter answers with a 404 response.
        /// </summary>
        public bool IsExisting 
        { 
            get => (IsCollection || IsRoot) || IsFile; 
        }
        public bool IsReadOnly { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime ChangeTime { get; set; }
        public ICollectionManagerEntry Collection { get; set; }
        public string CollectionURI => Collection?.CollectionURI;
        public string Author { get; set; }
        public string Name { get; set; }
        public string ETag { get; set; }
        public string[] Path { get; set; }
        public IFileSystemProjector Projector => Collection?.FS;


        public string[] RelativePath { get; set; }
        public string ContentType { get; set; }
        public long? FileSize { get; set; }

        public Change Stats { get; set; }

    }
}
