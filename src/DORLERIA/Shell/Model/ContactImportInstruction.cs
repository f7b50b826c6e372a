/*
 * Registers a contact's security context with the workspace. The context is either set by the
 * caller through User or loaded from the certificate file given as the single command-line
 * argument, and a User set by the caller takes precedence over the file.
 */
using System;
using System.Threading.Tasks;

using DORLERIA.Collections;
using DORLERIA.Database;
using DORLERIA.Publications;
using DORLERIA.Replication.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Contexts;

using Common;
using Common.Data;


using Newtonsoft.Json;

using Security;
using Security.Context;
using Security.P4536;
using Security.P4536.Data;

using static Common.StringExtensions;


namespace DORLERIA.Shell.Model
{
    [CommandName("contact-import")]
    public class ContactImportInstruction : InstructionModelAsync
    {
        /// <summary>
        /// Set by the caller, or loaded from <see cref="CertificateFile"/>; when both are null the
        /// command does nothing.
        /// </summary>
        public ISecurityContext User { get; set; }

        /// <summary>
        /// The local certificate file named on the command line ("contact-import &lt;file&gt;").
        /// </summary>
        public string CertificateFile { get; set; }

        /// <summary>
        /// Accepts at most one token, and it must not start with "-"; any option or a second token
        /// throws ArgumentException.
        /// </summary>
        public static ContactImportInstruction Parse(System.Collections.Generic.IEnumerable<string> tokens)
        {
            var instruction = new ContactImportInstruction();

            foreach (var t in tokens)
            {
                if (t.StartsWith("-") || instruction.CertificateFile != null)
                {
                    throw new ArgumentException("E5014-11: contact-import argument " + t.Quote() + " was not accepted.");
                }
                instruction.CertificateFile = t;
            }

            return instruction;
        }


        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            // The file is read only when no User was supplied, and the stream is disposed once the
            // certificate has been loaded.
            if (null == User && null != CertificateFile)
            {
                using (var s = System.IO.File.OpenRead(CertificateFile))
                {
                    User = ic.Certificates.LoadCertificate(s);
                }
            }

            // Without a User, such as when no file was named, the command finishes without output.
            if (null != User)
            {
                await RegisterUser(ic, User);
            }
        }

        /// <summary>
        /// Looks up the IWorkspace service from the collection manager and hands it the security
        /// context; ExecuteAsync awaits the returned task.
        /// </summary>
        private Task RegisterUser(IInstructionContext ic, ISecurityContext security)
        {
            return ic.Collections.GetService<IWorkspace>().Register(security);
        }
    }
}
