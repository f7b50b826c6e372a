/*
 * A stream repository with a physical location that installs a file under a stream key,
 * synchronously or asynchronously, or installs a whole stream. It reads or deletes by key and
 * supplies temporary files.
 */
using DORLERIA.Streams.Data;
using System.Threading.Tasks;
using System.IO;

namespace DORLERIA.Streams.Abstract
{
    public interface ILocalStreamRepository : IStreamRepository, IRepository
    {
        string PhysicalLocation { get; }
        CacheInstallResult InstallFile(byte[] streamkey, string filename);
        Task<CacheInstallResult> InstallFileAsync(byte[] streamkey, string filename);
        Task<CacheInstallResult> InstallStreamAsync(Stream source);
        Stream ReadFile(byte[] streamkey);
        string GetTemporaryFile();
        Task<bool> Delete(byte[] streamkey);
    }
}
