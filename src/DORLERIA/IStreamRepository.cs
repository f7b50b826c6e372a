using System.IO;

namespace DORLERIA
{
    /// <summary>A content-addressed store of streams.</summary>
    public interface IStreamRepository
    {
        /// <summary>Location of the repository.</summary>
        string Location { get; }
        /// <summary>True when the stream with the given key exists.</summary>
        bool Head(byte[] streamkey, object parameter = null);
        /// <summary>Opens the stream with the given key.</summary>
        Stream Get(byte[] streamkey, object parameter = null);
        /// <summary>Stores a stream and returns its key.</summary>
        byte[] Put(Stream stream, object parameter = null);
    }
}
