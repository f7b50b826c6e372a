/*
 * Implements the repository-control shell command. Parse turns command tokens into an instance,
 * and ExecuteAsync dispatches on Action to one of three paths: a status query, an access-control
 * request, or one of three voucher requests. Access-control and voucher requests are built as XML
 * documents and serialized to bytes. They are sent as the content of a "register" subscription
 * manifest through the repository's ISubscriptionService, and the byte responses are loaded back
 * into XmlDocuments. Voucher responses fill the quota and capacity properties, and a parsed
 * access-control response is kept in ResponseDom. Every path uses Repository when it is set,
 * otherwise the context's repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.IO;

using DORLERIA.Shell.Attributes;
using DORLERIA.Shell.Abstract;

using System.Xml;

using Common;

using DORLERIA.Validation;

using DORLERIA.Repositories.Data;

using Newtonsoft.Json.Linq;

using DORLERIA;
using DORLERIA.Security;

using Security;
using Security.Context;

using DRATAVEL.Data;
using DRATAVEL.Converters;

using Common.Collections;

using DORLERIA.Security.Data;

using Common.Xml;

using DORLERIA.Repositories;
using DORLERIA.Shell;
using DORLERIA.Publications.Data;
using DORLERIA.Publications;
using DORLERIA.Exceptions;

namespace DORLERIA.Shell.Model
{
    [CommandName("repository-control", "rc")]
    public class RepositoryControlInstruction : InstructionModelAsync
    {
        /// <summary>
        /// Defaults to "status", so a command that names users but gives no grant, revoke or
        /// inquiry switch still runs a status query.
        /// </summary>
        public string Action { get; set; } = "status";
        public string ActorUserName { get; set; }
        /// <summary>
        /// This and the other get-only-privately limits and ErrorMessage are assigned only by
        /// DecodeVoucherResponse, so they stay zero or null until a voucher push or inquiry
        /// succeeds.
        /// </summary>
        public long CapacityLimit { get; private set; }
        /// <summary>
        /// Raw text from -qc, copied unchanged into the Capacity attribute of voucher requests.
        /// </summary>
        public string CapacityRequested { get; set; }
        public long CapacityPurchased { get; private set; }
        public string ErrorMessage { get; private set; }
        /// <summary>
        /// Raw text from -q. Access-control requests convert it with CapacityConverter.ParseQuota,
        /// while voucher requests send the text as given.
        /// </summary>
        public string QuotaRequested { get; set; }
        public long QuotaLimit { get; private set; }
        public long QuotaPurchased { get; private set; }
        /// <summary>
        /// Being a set, repeated -gr or -gw switches add a privilege only once. Permissions is a
        /// list, so repeating -ga adds AttachmentWrite again.
        /// </summary>
        public HashSet<AccessPrivilege> Privileges { get; } = new HashSet<AccessPrivilege>();
        public List<PermissionLevel> Permissions { get; } = new List<PermissionLevel>();
        public IRepositoryLocator Repository { get; set; }
        /// <summary>
        /// Set only when an access-control response parses. It keeps its previous value when the
        /// response is empty or unreadable.
        /// </summary>
        public XmlDocument ResponseDom { get; private set; }
        /// <summary>
        /// Each entry becomes one child element of the access-control document. With no names the
        /// document is an empty AccessControl element.
        /// </summary>
        public List<string> UserNames { get; set; } = new List<string>();
        public string VoucherCode { get; set; }

        public static RepositoryControlInstruction Parse ( IEnumerable<string> tokens )
        {
            // State 0 reads switches and user names. States 1 to 5 mean the next token is the
            // value of the previous switch (quota, actor, voucher code, capacity, repository),
            // after which the state returns to 0. A value switch at the very end leaves its
            // property unset.
            int state = 0;
            var ric = new RepositoryControlInstruction();

            foreach ( var t in tokens ) switch ( state )
            {
                case 0:
                    switch ( t )
                    {
                        case "-a": // --authentication
                            state = 2;
                            break;
                        case "-c": // --voucher-code
                        case "--voucher-code":
                            state = 3;
                            break;
                        // Grant switches accumulate, so "-gr -gw" sends Read and Write in one
                        // grant. A later action switch replaces Action but keeps collected
                        // privileges, so "-gr -g-" is a revoke that still carries Read in its
                        // access attribute.
                        case "-gr":
                            ric.Action = "grant";
                            ric.Privileges.Add(AccessPrivilege.Read);
                            break;
                        case "-gw":
                            ric.Action = "grant";
                            ric.Privileges.Add(AccessPrivilege.Write);
                            break;
                        case "-ga":
                            ric.Action = "grant";
                            ric.Privileges.Add( AccessPrivilege.Read);
                            ric.Permissions.Add(PermissionLevel.AttachmentWrite);
                            break;
                        // Revoke adds no privileges itself; the element sent is named "revoke"
                        // with whatever attributes were collected.
                        case "-g-":
                            ric.Action = "revoke";
                            break;
                        case "-g?":
                        case "--access-inquiry":
                            ric.Action = "inquire";
                            break;
                        case "-q": // --quota
                        case "-qq": // --quota
                        case "--quota":
                            state = 1;
                            break;
                        case "-qc": // --capacity
                        case "--capacity":
                            state = 4;
                            break;
                        case "-qi": // --voucher-inquiry
                        case "--voucher-inquiry":
                            ric.Action = "voucher-inquiry";
                            break;
                        case "-qu": // --voucher-push
                        case "--voucher-push":
                            ric.Action = "voucher-push";
                            break;
                        case "-qs": // --voucher-setup
                        case "--voucher-setup":
                            ric.Action = "voucher-setup";
                            break;
                        case "-r": // --repository
                        case "--repository":
                            state = 5;
                            break;
                        case "-v": // --verbose
                            ric.Verbose = true;
                            break;
                        default:
                            // Any token that is not a known switch must be the literal "*" or a
                            // valid user or group name. A misspelled switch therefore ends up here
                            // and throws E4937-17.
                            if ( t == "*" || UserNameValidator.IsValidUserName( t ) || UserNameValidator.IsValidGroupName( t ) )
                            {
                                ric.UserNames.Add( t );
                            }
                            else
                            {
                                throw new ArgumentException( "E4937-17: repository control argument " + t.Quote() + " was not accepted, qualified username expected." );
                            }
                            break;
                    }
                    break;
                case 1:
                    ric.QuotaRequested = t;
                    state = 0;
                    break;
                case 2:
                    ric.ActorUserName = t;
                    state = 0;
                    break;
                case 3:
                    ric.VoucherCode = t;
                    state = 0;
                    break;
                case 4:
                    ric.CapacityRequested = t;
                    state = 0;
                    break;
                case 5:
                    // The locator is obtained while parsing, not when the command executes.
                    ric.Repository = RM.GetRepositoryLocator( t );
                    state = 0;
                    break;
            }

            return ric;
        }

        public override async Task ExecuteAsync ( IInstructionContext ic )
        {
            // Grant, revoke and inquire share one path because Action itself becomes the element
            // name in the request document.
            switch ( Action )
            {
                case "status": await ExecuteStatus ( ic ); break;
                case "grant":
                case "revoke":
                case "inquire": await ExecuteAccessControl ( ic ); break;
                case "voucher-push": await ExecuteVoucherPush ( ic ); break;
                case "voucher-inquiry": await ExecuteVoucherInquiry ( ic ); break;
                case "voucher-setup": await ExecuteVoucherSetup ( ic ); break;
                // Reachable only if a caller sets Action to null after construction, since the
                // default is "status".
                case null: throw new ArgumentException ( "E4937-19: repository control action required." );
                default: throw new ArgumentException ( "E4937-19: repository control action " + Action.Quote() + " was not supported.");
            }
        }

        private async Task ExecuteAccessControl ( IInstructionContext ic )
        {
            var sc = ic.GetSecurity ( ActorUserName );
            // An explicit -r repository takes precedence over the context's repository.
            var rl = Repository ?? ic.GetRepository();

            // The document is encoded before sending. Its XML is traced only when Verbose is on.
            var qdom = CreateAccessControlDom();
            var domencoded = EncodeXmlDocument(qdom);

            var sp = new SubscriptionParameters();
            sp.Action = "register";
            sp.ContentType = "cube/acl-4937-05";
            sp.Content = domencoded;

            Trace ( Verbose, "M4938-06: access-control request document:", qdom.OuterXml );

            // The subscription service is bound to the actor's security context, so the request
            // runs as that user.
            rl.GetRepositoryService(out ISubscriptionService ss, sc);

            var sr = await ss.RegisterManifest ( sp );

            // Parsing failures are reported as a warning and yield null rather than an exception,
            // so the command completes without a response document.
            var rdom = AccessControlParseResponse ( sr.Content );

            if ( rdom != null )
            {
                Trace ( Verbose, "M4938-06: access-control response document:", rdom.OuterXml );

                ResponseDom = rdom;
            }
        }

        /// <summary>
        /// Returns null for null content and after logging W5004-21 on any load error. Whitespace
        /// is preserved so the stored response matches the received bytes.
        /// </summary>
        private XmlDocument AccessControlParseResponse ( byte [] content )
        {
            if ( content != null ) try
                {
                    using ( var ms = new MemoryStream ( content ) )
                    {
                        var dom = new XmlDocument();
                        dom.PreserveWhitespace = true;

                        dom.Load ( ms );

                        return dom;
                    }
                }
                catch ( Exception e )
                {
                    Warning ( true, "W5004-21: access control response parsing error.", e );

                    return null;
                }
            else return null;
        }

        /// <summary>
        /// For Action "grant" with user "*" and switches -gr -q, the result is an AccessControl
        /// root holding one grant element with name, quota and access attributes. The quota text is
        /// parsed again for each user element.
        /// </summary>
        private XmlDocument CreateAccessControlDom()
        {
            var qdom = new XmlDocument();

            XmlElement ae = qdom.CreateElement("AccessControl");

            qdom.AppendChild(ae);

            foreach (var us in UserNames)
            {
                // Action is used as an XML element name, so it must be a valid name; "grant",
                // "revoke" and "inquire" are.
                var re = qdom.CreateElement(Action);
                re.SetAttribute("name", us);

                if ( QuotaRequested != null )
                {
                    long quota = CapacityConverter.ParseQuota(QuotaRequested);
                    re.SetAttribute("quota", quota.ToString() );
                }

                // Access and permissions attributes are omitted when their collections are empty.
                // A plain revoke, for example, carries only name and, if given, quota.
                if (Privileges.Any())
                {
                    re.SetAttribute("access", Privileges.ToSeparatorList() );
                }

                if (Permissions.Any())
                {
                    re.SetAttribute("permissions", Permissions.ToSeparatorList() );
                }
                ae.AppendChild(re);
            }
            return qdom;
        }

        private async Task ExecuteStatus ( IInstructionContext ic )
        {
            var rl = Repository ?? ic.GetRepository();
            var sc = ic.GetSecurity ( ActorUserName );
            // A null status means the repository could not report one, and is turned into
            // NotSupportedException E4980-08.
            var status = await rl.GetStatus(sc);

            if ( status == null ) throw new NotSupportedException ( "E4980-08: repository " + rl.Location.Quote() + " status unavailable.");

            // A missing GeneralAccess is reported as "no", and the value is lowercased for the
            // message.
            var generalaccess = status.GeneralAccess ?? "no";
            generalaccess = generalaccess.ToLower();

            // A null security context means no actor was resolved, so the message names the
            // anonymous user instead of a user name.
            if ( sc == null ) ic.Print ( "S4959-02: anonymous has " + generalaccess + " access on " + rl.Location.Quote() + "." );
            else ic.Print("S4959-02: user " + sc.UserName.Quote() + " has " + generalaccess + " access on " + rl.Location.Quote() + ".");
        }

        /// <summary>
        /// Builds a single root element named by tagname in the voucher namespace. The security
        /// context must not be null because its UserName is always written.
        /// </summary>
        private XmlDocument VoucherRequestCreate ( ISecurityContext security, string tagname )
        {
            var qdom = new XmlDocument();
            var qelement = qdom.CreateElement( tagname, "quasadex:service:topup-4959" );
            qdom.AppendChild ( qelement );

            qelement.SetAttribute ( "UserName", security.UserName );

            // VoucherCode and Capacity are omitted when blank. Quota is omitted only when null, so
            // an empty quota text is still sent.
            if ( !String.IsNullOrWhiteSpace ( VoucherCode ) )
            {
                qelement.SetAttribute ( "VoucherCode", VoucherCode );
            }

            if ( QuotaRequested != null )
            {
                qelement.SetAttribute ( "Quota", QuotaRequested.ToString() );
            }
            if ( !String.IsNullOrWhiteSpace ( CapacityRequested ) )
            {
                qelement.SetAttribute ( "Capacity", CapacityRequested );
            }

            return qdom;
        }

        /// <summary>
        /// Throws InvalidHostResponseException when the root is not VoucherStatus, and
        /// ArgumentException E5026-14 when there is no root. A non-blank ErrorMessage attribute
        /// becomes a thrown exception.
        /// </summary>
        private void VoucherResponseEnsureSuccess ( XmlDocument dom )
        {
            var re = dom.DocumentElement;

            if ( re != null )
            {
                if ( re.Name != "VoucherStatus") throw new InvalidHostResponseException ( "E5026-10: expected 'VoucherStatus'." );

                if ( re.HasAttribute ( "ErrorMessage") && !String.IsNullOrWhiteSpace(re.GetAttribute("ErrorMessage")) )
                {
                    string remoteerrormessage = re.GetAttribute("ErrorMessage");

                    Exception localexception = new ApplicationException ( "E5026-13: voucher transaction failed." );
                    
                    // The exception actually thrown is whatever ParseSummaryErrorMessage returns,
                    // built from the local E5026-13 exception and the remote message.
                    localexception = localexception.ParseSummaryErrorMessage ( remoteerrormessage );

                    throw localexception;
                }
            }
            else throw new ArgumentException ( "E5026-14: response document is empty." );

        }

        /// <summary>
        /// Shared by all voucher actions: it encodes the request, sends it as a register manifest
        /// with the given content type, and decodes the reply. It returns null when the reply has
        /// no content.
        /// </summary>
        private async Task<XmlDocument> ExecuteVoucherManifest ( IInstructionContext ic, ISecurityContext security, XmlDocument dom, string contenttype )
        {
            var rl = Repository ?? ic.GetRepository();

            var sp = new SubscriptionParameters();

            sp.Action = "register";
            sp.ContentType = contenttype;
            sp.Content = EncodeXmlDocument(dom);

            Trace ( Verbose, "R4951-09: voucher request document:", dom.OuterXml );

            rl.GetRepositoryService(out ISubscriptionService ss, security);

            var sr = await ss.RegisterManifest ( sp );

            var result = DecodeXmlDocument(sr.Content);

            // The null-conditional is needed because DecodeXmlDocument returns null for empty
            // content.
            Trace ( Verbose, "R4951-59: voucher response document:",result?.OuterXml );

            return result;
        }

        /// <summary>
        /// The response is validated and decoded, so a remote error surfaces as an exception and
        /// success updates the limit properties.
        /// </summary>
        private async Task ExecuteVoucherPush ( IInstructionContext ic )
        {
            var sc = ic.GetSecurity ( ActorUserName );

            var qdom = VoucherRequestCreate(sc, "VoucherPush");
            
            var rdom = await ExecuteVoucherManifest ( ic, sc, qdom, "cube/topup-4959" );

            DecodeVoucherResponse ( rdom );
        }

        private async Task ExecuteVoucherInquiry ( IInstructionContext ic )
        {
            var sc = ic.GetSecurity ( ActorUserName );

            var qdom = VoucherRequestCreate(sc, "VoucherInquiry");
            
            var rdom = await ExecuteVoucherManifest ( ic, sc, qdom, "cube/topup-4959" );

            DecodeVoucherResponse ( rdom );

            // Output is skipped in silent mode, but the limits are still stored for callers.
            // CapacityLimit is wrapped in a decimal for the formatter, while QuotaLimit is passed
            // as a long.
            if (!ic.IsSilent)
            {
                ic.Print ( "D5026-14: voucher inquiry response:\n" + ObjectDebugFormatter.ToDebugString ( new { CapacityLimit = new decimal ( CapacityLimit ), QuotaLimit } ) );
            }
        }

        /// <summary>
        /// Validation must come first: the attribute reads below assume a VoucherStatus root, and a
        /// remote error must throw before any property changes.
        /// </summary>
        private void DecodeVoucherResponse ( XmlDocument dom )
        {
            VoucherResponseEnsureSuccess ( dom );

            var dme = dom.DocumentElement;

            QuotaLimit = dme.ReadAttributeLong ( "QuotaLimit", true);
            QuotaPurchased = dme.ReadAttributeLong ( "QuotaPurchased", true);

            CapacityLimit = dme.ReadAttributeLong ( "CapacityLimit", true);
            CapacityPurchased = dme.ReadAttributeLong ( "CapacityPurchased", true);

            ErrorMessage = dme.ReadAttributeString ( "ErrorMessage", true);
        }

        /// <summary>
        /// Setup sends the request but neither validates nor decodes the response, so the limit
        /// properties are left unchanged.
        /// </summary>
        private async Task ExecuteVoucherSetup ( IInstructionContext ic )
        {
            var sc = ic.GetSecurity ( ActorUserName );

            var dom = VoucherRequestCreate(sc, "VoucherSetup");
            
            await ExecuteVoucherManifest ( ic, sc, dom, "cube/topup-4959" );
        }

        /// <summary>
        /// The XmlWriter is disposed before ToArray, which flushes its buffered output into the
        /// stream; reading earlier could return truncated bytes.
        /// </summary>
        private byte[] EncodeXmlDocument(XmlDocument dom)
        {
            using ( var ms = new MemoryStream() )
            {
                using ( var xw = XmlWriter.Create ( ms, new XmlWriterSettings{ Indent = true} ) )
                {
                    dom.WriteTo ( xw );
                }
                return ms.ToArray();
            }
        }
                
        /// <summary>
        /// Returns null for null content. Unlike AccessControlParseResponse, load errors propagate
        /// to the caller and whitespace is not preserved.
        /// </summary>
        private XmlDocument DecodeXmlDocument( byte[] content )
        {
            XmlDocument dom = null;
            if ( content != null ) using ( var ms = new MemoryStream ( content ) )
            {
                dom = new XmlDocument();
                dom.Load ( ms );
            }
            return dom;
        }
    }
}
