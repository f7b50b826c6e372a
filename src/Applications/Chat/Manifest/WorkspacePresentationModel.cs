/*
 * Resolves workspace entries to live DAV objects through the file system binding and can
 * optionally create a missing directory.
 */
namespace Applications.Chat.Manifest
{
#region using

using DORLERIA;
using DORLERIA.Changes;
using Common;
using DORLERIA.Manifest;

using Data;

using DORLERIA.Web.DAV;
using System.Security;

using System.Web.UI.WebControls;
using Communication.Interfaces;
using System.IO;

#endregion

class WorkspacePresentationModel : PresentationModel
{	
    public WorkspacePresentationModel(IManifestEntry entry) : base(entry)
    {
    }
    public override IAONDAVObject GetDAVObject(IDAVFileSystemBinding2 fs, bool createif = false)
    {
        var result = (IAONDAVObject)fs.GetSingle(this.CacheEntry.Path);
        // A missing object throws unless createif is set. In that case the object's projector
        // creates a directory at its relative path, and the path is looked up again so the
        // returned object reflects the new directory. Without a projector it throws instead.
        if(!result.IsExisting)
        {
            if(createif)
            {
                if(result.Projector != null)
                {
                    result.Projector.CreateDirectory(result.RelativePath.ToPath());
                    result = (IAONDAVObject)fs.GetSingle(this.CacheEntry.Path);
                }
                else
                {
                    throw new FileNotFoundException($"E4351-01: object { this.URI.Quote() } projector unavailable.");
                }
            }
            else
            {
                throw new FileNotFoundException($"E4350-20: object { this.URI.Quote() } was not found.");                
            }
        }
        return result;
    }
}
}
