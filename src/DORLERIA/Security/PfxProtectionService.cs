/*
 * Loads, opens, saves and transfers X.509 credentials that come from PKCS#12 (PFX) bytes, .pfx
 * files or the platform certificate stores. The Load overloads and OpenCredential turn their input
 * into certificates, and all of them end in OpenCredentialCached. That method asks Validator for a
 * certificate entry, which produces a context through CreateCredential, and CreateCredential
 * registers each new PfxSecurityCredential with AddCredential. Save writes a context back either
 * to a .pfx file or to a certificate store. Trust-manager queries are passed through to the shared
 * PfxRootCertificates.Instance.
 */
using DORLERIA.Configuration;
using DORLERIA.Diagnostics;
using DORLERIA.Security.Abstract;
using DORLERIA.Security.Data;
using Common;
using Security;
using Security.Context;
using Security.Interfaces.Passwords;
using Security.P4363;
using Security.P4363.Abstract;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DORLERIA.Security
{
    /// <summary>
    /// Each instance has its own trace ID and certificate collections, and a validator built around
    /// it; the trust-manager members delegate to TrustedRootsManager instead of keeping state here.
    /// </summary>
    public class PfxProtectionService : ProtectionService, IAONProtectionService, IDatabaseProtectionService, ICertificateTrustManager, ISecurityTransfer
    {
        protected int ID { get; }

        public ICertificateTrustManager TrustedRootsManager => PfxRootCertificates.Instance;

        internal X509Certificate2Collection TrustedRoots { get; }
        internal X509Certificate2Collection AdditionalCertificates { get; }

        public PfxCertificateValidator Validator { get; }

        public PfxProtectionService()
        {
            // The allocated ID only shows up in ToString, which prefixes every log header from
            // OpenCredentialCached so that entries from different instances can be told apart.
            ID = ObjectIDFactory.Allocate();
            TrustedRoots = new X509Certificate2Collection();
            AdditionalCertificates = new X509Certificate2Collection();
            // The validator is handed this service, and OpenCredentialCached goes through it for
            // every credential opened from certificates.
            Validator = new PfxCertificateValidator(this);
        }

        public override string ToString() => GetType().Name + "(" + ID + ")";

        /// <summary>
        /// Verbose tracing is on when the base class enables it or when the
        /// PfxProtectionVerboseTraceFlag class trace is enabled.
        /// </summary>
        protected override bool ShowVerbose => base.ShowVerbose || Common.ClassTrace.IsTraceEnabled(typeof(PfxProtectionVerboseTraceFlag));

        /// <summary>
        /// Failure warnings in OpenCredentialCached follow the same switch as verbose output, so
        /// they are silent unless tracing is on.
        /// </summary>
        protected bool ShowWarnings => ShowVerbose;

        /// <summary>
        /// When no message is given, the failure is an ApplicationException with the generic
        /// E4516-09 text.
        /// </summary>
        private void Check(bool condition, string message = null)
        {
            if (!condition)
                throw new ApplicationException(message ?? "E4516-09: trust manager check.");
        }

        /// <summary>
        /// A plain join with a slash, for example certname "server" and keyid "01" give
        /// "server/01"; there is no null or separator check.
        /// </summary>
        public static string DeriveUserName(string certname, string keyid)
        {
            return certname + "/" + keyid;
        }

        public static string DerivePfxFileName(ICredentialParameters p)
        {
            // FileName wins over Name; when both are null, empty or whitespace the call throws
            // before any path work.
            string filename = p.FileName ?? p.Name;
            if (string.IsNullOrWhiteSpace(filename))
                throw new ArgumentException("E4831-02: username or filename required.");

            // Relative names are placed under SecurityDirectory, or under the configured
            // credential directory when that is null; for example Name "alice" with no
            // SecurityDirectory becomes CredentialDirectory/alice.pfx.
            if (!Path.IsPathRooted(filename))
            {
                string dir = p.SecurityDirectory;
                if (null != dir)
                {
                    filename = Path.Combine(dir, filename);
                }
                else
                {
                    filename = Path.Combine(DORLERIAConfiguration.CredentialDirectory, filename);
                }
            }

            // The extension test ignores case, so "Key.PFX" keeps its name and does not become
            // "Key.PFX.pfx".
            if (!filename.EndsWith(".pfx", StringComparison.InvariantCultureIgnoreCase))
                filename += ".pfx";

            // GetFullPath resolves any "." or ".." parts, so file checks and messages use an
            // absolute path.
            filename = Path.GetFullPath(filename);
            return filename;
        }

        #region ISecurityProvider impl.
        /// <summary>
        /// The password may be a string, null or an IPasswordHandle, and cp.Password is set in each
        /// of these cases; any other type throws NotSupportedException before the file is touched.
        /// </summary>
        public ISecurityContext Load(string filename, object password = null)
        {
            CredentialParameters cp = new CredentialParameters();
            cp.FileName = filename;
            if (password is string passstr)
            {
                cp.Password = PasswordFactory.FromPlainText(passstr);
            }
            else if (password == null)
            {
                cp.Password = PasswordFactory.FromPlainText(null);
            }
            else if (password is IPasswordHandle hpassword)
            {
                cp.Password = hpassword;
            }
            else
                throw new NotSupportedException("E4735-24: PFX password argument [" + password.GetType().FullName + "] was not supported.");

            return LoadFromFile(cp);
        }

        private ISecurityContext LoadFromFile(ICredentialParameters cp)
        {
            string filename = DerivePfxFileName(cp);
            if (string.IsNullOrWhiteSpace(filename))
                throw new ArgumentException("E4588-18: credential filename was missing.");

            // The existence check comes before reading, so a missing file is reported as
            // FileNotFoundException with the full path and not wrapped as a load failure.
            if (!File.Exists(filename))
                throw new FileNotFoundException("E4588-20: credential file " + filename.Quote() + " not found.");

            ISecurityContext result;
            try
            {
                result = OpenFromPkcs12Content(File.ReadAllBytes(filename), cp.Password);
                // The parameters used to open the credential are stored on the context under
                // "parameters".
                result.SetAttribute("parameters", cp);
            }
            catch (CryptographicException xc) when (xc.HResult == INVALID_PFX_HRESULT)
            {
                throw new Exceptions.InvalidPasswordException("E4517-02: credential file " + filename.Quote() + " invalid or missing password.", xc);
            }
            catch (Exception xc)
            {
                throw new ApplicationException("E4422-02: failed to load credential from " + filename.Quote() + ".", xc);
            }
            return result;
        }

        /// <summary>
        /// Puts the bytes and password into CredentialParameters and dispatches through
        /// OpenCredential; any failure, including a wrong password, comes out as
        /// ApplicationException E4422-04.
        /// </summary>
        public ISecurityContext Load(byte[] data, string password, bool persistkeyset = true)
        {
            ISecurityContext result;
            try
            {
                CredentialParameters p = new CredentialParameters();
                p.Pkcs12Content = data;
                p.Password = PasswordFactory.FromPlainText(password);
                result = OpenCredential(p);
            }
            catch (Exception xc)
            {
                throw new ApplicationException("E4422-04: failed to load credential from PKCS#12 content.", xc);
            }
            return result;
        }

        /// <summary>
        /// The whole stream is read into memory and parsed by PfxCertificateLoader with no
        /// password; unlike OpenFromPkcs12Content, no private key is required here.
        /// </summary>
        public ISecurityContext Load(Stream certdata)
        {
            byte[] data =  certdata.ReadArray();
            ISecurityContext result;
            X509Certificate2Collection col = PfxCertificateLoader.GetCollection(data);
            result = OpenCredentialCached(col.Cast<X509Certificate2>());
            return result;
        }

        public SecurityStatusResult CreateCredential(CredentialParameters p)
        {
            return DORLERIACertificateFactory.CreateCredential(p);
        }

        /// <summary>
        /// Dispatch order: UseStore wins over Pkcs12Content, and only when neither applies is the
        /// credential read from a file named by the parameters.
        /// </summary>
        public ISecurityContext OpenCredential(CredentialParameters p)
        {
            ISecurityContext result;
            if (p.UseStore)
            {
                result = TryOpenFromCertStore(p.Name, p.StoreName, p.CertHash, p.UseMachineStore);
            }
            else if (p.Pkcs12Content is { } pfxcontent)
            {
                result = OpenFromPkcs12Content(pfxcontent, p.Password);
            }
            else
            {
                result = LoadFromFile(p);
            }
            return result;
        }

        public ISecurityContext OpenCredential(X509Certificate2 c)
        {
            return OpenCredentialCached(new X509Certificate2[] { c, });
        }

        public ISecurityContext OpenCredential(X509Certificate2Collection col)
        {
            return OpenCredentialCached(col.Cast<X509Certificate2>());
        }

        /// <summary>
        /// A certificate is required even for the store path, which itself writes the context's
        /// whole collection; the file path uses the single certificate as its export fallback.
        /// </summary>
        public void Save(ISecurityContext s, CredentialParameters p)
        {
            X509Certificate2 c = s.GetX509Certificate2();
            X509Certificate2Collection col = s.GetX509CertificateCollection();
            if (c == null)
                throw new ArgumentException("E4586-25: security context [" + s + "] has no associated X.509 certificate.");

            if (p.UseStore)
            {
                SaveToStore(col, p);
            }
            else
            {
                SaveToFile(s, c, p);
            }
        }

        /// <summary>
        /// Only PfxSecurityCredential can be exported; null parameters are replaced by defaults, a
        /// null context throws ArgumentNullException, and any other context type throws
        /// ArgumentException.
        /// </summary>
        async Task<byte[]> ISecurityTransfer.Export(ISecurityContext context, SecurityExportParameters parameters)
        {
            if(context is PfxSecurityCredential pfxcred)
            {
                parameters = parameters ?? new SecurityExportParameters();

                return await pfxcred.ExportForTransfer(parameters);
            }
            else if(context != null)
                throw new ArgumentException("E4586-08: credential argument [" + context + "] was not supported.");
            else
                throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Import is not async, so an exception from Load is thrown directly by the call instead of
        /// arriving through a faulted task.
        /// </summary>
        Task<ISecurityContext> ISecurityTransfer.Import(SecurityImportParameters parameters)
        {
            /// Immediate load, no token indirection.
            ISecurityContext result;
            result = Load(parameters.Content, parameters.Password);
            return Task.FromResult(result);
        }
        #endregion


        #region ICertificateTrustManagerImpl
        /// <summary>
        /// The trust-manager members are implemented explicitly and forward every query to the
        /// shared root-certificate manager.
        /// </summary>
        ICertificateCache ICertificateTrustManager.Cache => TrustedRootsManager.Cache;

        IEnumerable<X509Certificate2> ICertificateTrustManager.TryGetRootCertificate(X500DistinguishedName dn)
        {
            return TrustedRootsManager.TryGetRootCertificate(dn);
        }

        bool ICertificateTrustManager.IsRootCertificate(X509Certificate2 cert)
        {
            return TrustedRootsManager.IsRootCertificate(cert);
        }

        IEnumerable<X509Certificate2> ICertificateTrustManager.RootCertificates => TrustedRootsManager.RootCertificates;
        #endregion

        #region Sub-routines
        private void SaveToFile(ISecurityContext s, X509Certificate2 c, CredentialParameters p)
        {
            byte[] data;
            string username = p.Name ?? s.CommonName;
            string filename = DerivePfxFileName(p);

            // A PfxSecurityCredential exports itself; other contexts export only their own
            // certificate and key. The password must be available as plain text, otherwise
            // GetPasswordPlainText throws NotSupportedException before anything is written.
            if (s is PfxSecurityCredential pfxcred)
            {
                data = pfxcred.ExportToPkcs12(GetPasswordPlainText(p.Password, false));
            }
            else
            {
                data = c.Export(X509ContentType.Pfx, GetPasswordPlainText(p.Password, false));
            }

            // An existing file only produces a warning, and File.Create then truncates and
            // replaces it.
            if (File.Exists(filename))
                Warning(true, "W4586-26: overwriting credential file " + filename.Quote() + ".");

            using (Stream ostr = File.Create(filename))
            {
                ostr.Write(data);
            }

            Trace(ShowVerbose, "M4427-03: PFX file " + filename.Quote() + " was written.");
        }

        private void SaveToStore(X509Certificate2Collection certcol, CredentialParameters p)
        {
            X509Store store;
            StoreLocation location = p.UseMachineStore ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            string storename = p.StoreName ?? "MY";

            // An empty collection fails through Check with the generic trust-manager message.
            Check(0 < certcol.Count);

            // Only the first certificate is reloaded with its private key before the write; the
            // others are added as they are. The open store is released by the using block.
            certcol[0] = certcol[0].ReloadWithPrivateKey(true);
            using (store = new X509Store(storename, location))
            {
                store.Open(OpenFlags.ReadWrite);
                store.AddRange(certcol);
            }

            Trace(ShowVerbose, "M4517-11: certificate was written to " + (location.ToString() + "/" + storename).Quote() + ".");
        }

        /// <summary>
        /// Adds one certificate to the CurrentUser or LocalMachine store named by the parameters,
        /// defaulting to "MY".
        /// </summary>
        private void SaveToStore(X509Certificate2 c, CredentialParameters p)
        {
            X509Store store;
            StoreLocation location = p.UseMachineStore ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            string storename = p.StoreName ?? "MY";

            using (store = new X509Store(storename, location))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(c);
            }

            Trace(ShowVerbose, "M4517-11: certificate was written to " + (location.ToString() + "/" + storename).Quote() + ".");
        }

        ISecurityContext OpenCredentialCached(IEnumerable<X509Certificate2> argcerts)
        {
            // xc records the failure so that the finally block can tell a thrown exception from a
            // normal return; the bare throw keeps the original stack trace.
            Exception xc = null;
            ISecurityContext result = null;
            try
            {
                ICertificateEntry ce = Validator.GetCertificateEntry(argcerts);
                // CreateCredential is passed as the factory that the entry calls with a
                // certificate chain to build the context.
                result = ce.AssociateCredential(CreateCredential);
            }
            catch (Exception argex)
            {
                xc = argex;
                throw;
            }
            finally
            {
                if (null != xc)
                {
                    // When warnings are off, a failure is rethrown without logging.
                    if (ShowWarnings) Log.Create(LogSeverity.warning).WithHeader("[" + ToString().PadRight(30) + "] E5073-16: PFX credential open failed: " + xc.Message).WithData(argcerts.ToDebugString()).WithExceptionData(xc).WithStackTrace().Submit();
                }
                else if (ShowVerbose)
                {
                    Log.Create(LogSeverity.debug).WithHeader("[" + ToString().PadRight(30) + "] Q5073-10: PFX credential " + (result?.UserName?.Quote() ?? "(unknown)") + " open [" + (result) + "]:").WithData(argcerts.ToDebugString()).WithData(result?.ToDebugString()).WithStackTrace().Submit();
                }
            }
            return result;
        }

        private ISecurityContext CreateCredential(X509Certificate2[] chain)
        {
            PfxSecurityCredential s = new PfxSecurityCredential(this, chain, null);
            // Each new credential is registered with the base service before it is returned.
            AddCredential(s);
            Trace(ShowVerbose, "M5073-12: PFX credential " + s.UserName.Quote() + " created [" + (s) + "]:", s.ToDebugString());
            return s;
        }

        private ISecurityContext TryOpenFromCertStore(string username, string storename = null, string certhashprefix = null, bool usemachinestore = false)
        {
            X509Store store;
            X509Certificate2 cert = null;
            X509Certificate2Collection col;
            List<X509Certificate2> scanresult = new List<X509Certificate2>();

            storename = storename ?? "MY";

            // With usemachinestore set, CurrentUser is still searched first and LocalMachine only
            // when CurrentUser gave no match, because the loop breaks once scanresult is
            // non-empty.
            StoreLocation[] platformstores = usemachinestore
                ? new StoreLocation[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine }
                : new StoreLocation[] { StoreLocation.CurrentUser }
                ;

            foreach (StoreLocation platformstore in platformstores)
            {
                using (store = new X509Store(storename, platformstore))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // A subject name takes precedence over the hash prefix in the store query;
                    // with neither, the call throws inside the first store.
                    if (!string.IsNullOrEmpty(username))
                    {
                        col = store.Certificates.Find(X509FindType.FindBySubjectName, username, false);
                    }
                    else if (null != certhashprefix)
                    {
                        // Keeps only certificates whose hash starts with the given text, ignoring
                        // case, so a full thumbprint or a shorter prefix both match.
                        col = new X509Certificate2Collection(store.Certificates.Cast<X509Certificate2>().Where(c => c.GetCertHashString().StartsWith(certhashprefix, StringComparison.InvariantCultureIgnoreCase)).ToArray());
                    }
                    else
                        throw new ArgumentException("E4987-08: subject-name or thumbprint argument required.");

                    scanresult.AddRange(col.Cast<X509Certificate2>());
                }

                if (0 != scanresult.Count)
                    break;
            }

            // When both a name and a prefix are given, subject-name matches are narrowed by the
            // prefix as well; for example, two certificates matching "web" where only one hash
            // starts with "AB12" leave a single result.
            if (null != certhashprefix)
                scanresult = scanresult.Where(c => c.GetCertHashString().StartsWith(certhashprefix, StringComparison.InvariantCultureIgnoreCase)).ToList();

            // Exactly one match is required: none throws FileNotFoundException listing the stores
            // searched, and more than one throws ApplicationException.
            if (1 == scanresult.Count)
                cert = scanresult.First();
            else if (0 == scanresult.Count)
                throw new FileNotFoundException("E4517-05: certificate was not found in platform keystores (" + platformstores.ToSeparatorList() + ").");
            else
                throw new ApplicationException("E4517-06: certificate specification ambigous.");

            ISecurityContext s;
            // The chosen certificate is opened through OpenCredential(X509Certificate2) with no
            // private-key check.
            s = OpenCredential(cert);
            return s;
        }

        const int INVALID_PFX_HRESULT = unchecked((int)0x80070056); //-2147024810

        private ISecurityContext OpenFromPkcs12Content(byte[] content, IPasswordHandle hpassword)
        {
            X509Certificate2Collection col;
            X509Certificate2 cert;
            X509KeyStorageFlags flags;
            string password = GetPasswordPlainText(hpassword, true);
            ISecurityContext s;

            // Keys are imported into the machine key set, persisted and marked exportable, which
            // allows them to be exported again, for example by SaveToFile.
            flags = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;

            col = new X509Certificate2Collection();
            col.Import(content, password, flags);

            // Only the first imported certificate is required to carry a private key; the full
            // collection is then handed on as the chain.
            Check(0 < col.Count, "E4680-32: key container does not contain any certificates.");

            cert = col[0];

            Check(cert.HasPrivateKey, "E4680-33: certificate private-key required.");

            s = OpenCredentialCached(col.Cast<X509Certificate2>());

            return s;
        }

        /// <summary>
        /// The plain text comes from the handle when GetPlainText succeeds. When there is no handle
        /// or no plain text, canbenull true returns null and false throws NotSupportedException
        /// E4661-11.
        /// </summary>
        private string GetPasswordPlainText(IPasswordHandle hpwd, bool canbenull = false)
        {
            bool isplaintext = false;
            string password = null;
            if (null != hpwd)
            {
                if (hpwd.GetPlainText(out password))
                    isplaintext = true;
            }
            if (!isplaintext)
            {
                if (!canbenull)
                    throw new NotSupportedException("E4661-11: password unavailable.");
            }
            return password;
        }
        #endregion
    }
}
