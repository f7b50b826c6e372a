/*
 * Serves an attach web call: OnBegin runs the base setup, passes the request to
 * CUBEFunctionDriver.Attach and stores what it returns as the response, with verbose output on.
 */
using System.Web;
using System.Xml.Schema;
using Common;
using Common.Xml;
using HtmlAgilityPack;
using Communication.Server.HTTP.Abstract;
using Security.P4536.Data;
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;
using DRATAVEL.Publisher;
using DRATAVEL.Converters;
using DRATAVEL.Diagnostics;

namespace DRATAVEL.Network.Host
{
    #region CUBE_ATTACH

    /// <summary>
    /// Contains CUBE 4937 extended attach features.
    /// </summary>
    internal class CUBE_ATTACH
        : WebCubeTask<AttachRequest, AttachResponse>
    {
        public CUBE_ATTACH(WebCallContext cc)
            : base(cc)
        {
            // Gives APIResult an empty response before OnBegin replaces it with the driver's
            // result.
            APIResult = new AttachResponse();
        }

        protected bool ShowSignature
            => false;
        protected override bool ShowVerbose
            => true;
        protected override bool OnBegin()
        {
            base.OnBegin();
            APIResult = CUBEFunctionDriver.Attach(this, APIRequest);
            // The base return value is ignored.
            return true;
        }
    }
    #endregion
}
