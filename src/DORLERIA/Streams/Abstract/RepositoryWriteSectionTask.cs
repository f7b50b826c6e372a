using System;

namespace DORLERIA.Streams.Abstract
{
    /// <summary>
    /// Base class for a repository write operation of a content stream section.
    /// </summary>
    internal abstract class RepositoryWriteSectionTask : RepositoryWriteTask
    {
        /// <summary>
        /// The section to write at the specified content offset
        /// </summary>
        public StreamSection Section { get; }

        /// <summary>
        /// The content offset
        /// </summary>
        public long ContentOffset { get; }

        /// <summary>
        /// A null section throws ArgumentNullException at construction. The offset is stored as
        /// given, with no range check.
        /// </summary>
        public RepositoryWriteSectionTask(StreamSection section, long contentoffset = 0L)
        {
            ContentOffset = contentoffset;
            Section = section ?? throw new ArgumentNullException(nameof(section));
        }
    }
}
