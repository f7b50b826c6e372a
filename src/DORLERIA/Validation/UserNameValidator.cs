/*
 * Parses and checks user, group and common names. ParseUserName splits a name at its first slash
 * into a base part and an optional key identifier. It decodes the identifier as Base32 and
 * classifies the base as an email name, host name or identifier. The other methods are quick
 * true/false tests built on regular expressions, a prefix or exact matches.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using Common;
using Common.Collections;

using DORLERIA.Exceptions;
using DORLERIA.Manifest;
using DORLERIA.Security;
using DORLERIA.Security.Data;


namespace DORLERIA.Validation
{
    public static class UserNameValidator
    {
        /// <summary>
        /// Accepts "anonymous", "public", or word and dot characters followed by a slash and digits
        /// or upper-case letters, for example "svc.name/AB12".
        /// </summary>
        private static Regex   UserNameParser = new Regex("^(anonymous|public|[\\w\\.]+/[0-9A-Z]+)$");

        private static Regex   CommonNameParser = new Regex("^(anonymous|public|[\\w\\.]+)$");

        public static UserNameInfo
        ParseUserName(string argument, bool nothrow = false)
        {
            string[]     p;
            string bname;
            var      info = new UserNameInfo();

            if (string.IsNullOrWhiteSpace(argument)) {
                // Blank input throws before the try block, so nothrow does not suppress this
                // error.
                throw new ArgumentNullException(nameof(argument));
            }

            try {
                // Splitting into at most two parts keeps any further slashes inside the key text.
                p = argument.Split(new char[] { '/' }, 2);

                info.BaseName = p.First();

                bname = info.BaseName;

                var t = p.Skip(1).FirstOrDefault();

                if (t != null) {
                    if (Base32Encoding.TryGetBytes(t, out info.KeyID) == false) {
                        throw new ArgumentException($"E5142-07: key-identifier expected.");
                    }
                }

                // a leading "*." wildcard prefix is not part of the base name.
                if (bname.StartsWith("*.")) {
                    // Only the copy used for classification loses the prefix; info.BaseName keeps
                    // it.
                    bname = bname.Substring(2);
                }

                // The checks run in order, so a base that would pass both the email and host-name
                // checks is classified as an email name.
                if (NameValidation.ValidateEmailName(bname)) {
                    info.BaseKind = UserBaseNameKind.EmailName;
                }
                else if (NameValidation.ValidateHostName(bname)) {
                    info.BaseKind = UserBaseNameKind.HostName;
                }
                else if (NameValidation.ValidateIdentifier(bname)) {
                    info.BaseKind = UserBaseNameKind.Identifier;
                }
                else {
                    throw new ArgumentException($"E5142-09: username common part not accepted.");
                }

                if (info.KeyID != null && info.BaseKind == UserBaseNameKind.EmailName) {
                    throw new InvalidOperationException($"E5142-10: can not use an email-name with a key-identifier.");
                }

                info.IsValid = true;
            }
            catch (Exception e) {
                if (nothrow == false) {
                    throw new InvalidUserNameException($"E5142-08: username argument {argument.Quote()} was not accepted.", e);
                }

                info.Error = e;
            }
            return info;
        }

        public static bool
        IsValidUserName(string argument)
        {
            var r = false;

            if (string.IsNullOrWhiteSpace(argument) == false) {
                // Names the regex rejects are then given to NameValidation.IsQualifiedName.
                r = UserNameParser.IsMatch(argument) || NameValidation.IsQualifiedName(argument);
            }

            return r;
        }

        public static bool
        IsValidGroupName(string argument)
        {
            var r = false;

            if (string.IsNullOrWhiteSpace(argument) == false) {
                // Only the "group:" prefix is checked, so "group:" alone passes.
                r = argument.StartsWith("group:");
            }
            return r;
        }

        public static bool IsBuiltInGroupName(string argument)
        {
            // Matching is exact and case-sensitive, so "Public" is not built in.
            switch (argument) {
                case "anonymous"    : return true;
                case "public"       : return true;
                default             : return false;
            }
        }

        public static bool
        IsValidCommonName(string argument)
        {
            var r = false;

            if (string.IsNullOrWhiteSpace(argument) == false) {
                r = CommonNameParser.IsMatch(argument);
            }

            return r;
        }
    }
}
