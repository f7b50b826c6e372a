/*
 * Describes search results from the publication cache as read-only DAV objects built only from the
 * entry's path and change kind, without consulting the file system binding.
 */
namespace Applications.Chat.Manifest
{
#region using

using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Manifest;

using Data;

using DORLERIA.Web.DAV;
using System.Linq;
using System.Security;

using System.Web.UI.WebControls;
using Communication.Interfaces;

#endregion

class SearchResultPresentationModel : PresentationModel
{	
    public SearchResultPresentationModel(IManifestEntry manifest) : base(manifest)
    {
    }
    public override IAONDAVObject GetDAVObject(IDAVFileSystemBinding2 fs,bool createif = false)
    {
        var dAVObject = new AONDAVObject();
        dAVObject.Name = this.Path.LastOrDefault();
        dAVObject.Path = this.Path.ToArray();
        dAVObject.IsReadOnly = true;
        // IsCollection follows the container test on the change kind, while IsFile holds only for
        // the file kind.
        dAVObject.IsCollection = this.Self.Kind.IsContainer();
        dAVObject.IsFile = this.Self.Kind == DORLERIA.Changes.Template.file;
        return dAVObject;
    }
}
}
