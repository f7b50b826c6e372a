/*
 * Builds a WebDAV lockdiscovery property document from lock handles: a prop root holding
 * lockdiscovery, with one activelock per handle. Each activelock gives a write lock type, an
 * exclusive or shared scope taken from IsExclusive, and the owner and lock token, each wrapped in
 * an href element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Communication.Server.DAV;
using DORLERIA.Collections;

namespace DORLERIA.Web.DAV.Converters
{
    internal class AONDAVLockDiscoveryConverter
    {
        public static DAVXmlDocument Convert(IEnumerable<ILockHandle> lockhandles)
        {
            DAVXmlDocument result;
            XmlElement prop;
            XmlElement discovery;

            result= new DAVXmlDocument();

            prop= result.Initialize("prop");
            discovery= result.CreateDAVElement(prop, "lockdiscovery");
            // With no handles, the lockdiscovery element is emitted empty.
            foreach (ILockHandle l in lockhandles)
                EmitActiveLock(result, discovery, l);

            return result;
        }

        private static void EmitActiveLock(DAVXmlDocument result, XmlElement ld, ILockHandle lh)
        {
            XmlElement activelock;

            activelock= result.CreateDAVElement(ld, "activelock");
            result.CreateDAVElement(activelock, "locktype", null, elem=> result.CreateDAVElement(elem, "write"));
            result.CreateDAVElement(activelock, "lockscope", null, elem=> result.CreateDAVElement(elem, (lh.IsExclusive)?("exclusive"):("shared")));
            result.CreateDAVElement(activelock, "owner", null, elem=> result.CreateDAVElement(elem, "href", lh.Owner));
            result.CreateDAVElement(activelock, "locktoken", null, elem=> result.CreateDAVElement(elem, "href",lh.Token));
        }
    }
}
