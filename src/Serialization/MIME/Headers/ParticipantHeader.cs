/*
 * Header that holds a list of mail addresses, built either by parsing the header text or from
 * given addresses. Built headers get their value by joining each address's encoded form with ", ".
 * Parsing walks the HeaderParser tokens. Any token that is not an address, angle bracket or
 * separator is collected as part of a display name. The collected parts are attached to the next
 * address and then cleared.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Common;
using Common.Tokens;

using Serialization.Encodings;

namespace Serialization.MIME.Headers
{
    public abstract class ParticipantHeader: InternetHeader
    {
        readonly AddressCollection _addresses;

        public IEnumerable<MimeMailAddress> Addresses => _addresses;

        public ParticipantHeader(string key, string value): base(key, value)
        {
            _addresses = new AddressCollection();
            // _addresses is assigned first, because LoadValue adds to it.
            LoadValue(value);
        }

        public ParticipantHeader(string key, IEnumerable<MimeMailAddress> arguments)
            : base(key, MakeValue(arguments))
        {
            _addresses = new AddressCollection();
            _addresses.AddRange(arguments);
        }

        void LoadValue(string value)
        {
            var parser = new HeaderParser(value, false);
            var displayNames = new List<string>();

            for (;;)
            {
                var token = parser.ReadToken();

                if (token is EndOfFile)
                {
                    return;
                }

                if (token is EmailAddress)
                {
                    // A MimeMailAddress is created for every address token, whether or not a
                    // display name comes before it.
                    var address = token.Value;
                    var member = new MimeMailAddress { Address = address };

                    if (displayNames.Any())
                    {
                        // RFC-2822, 3.4: [atext] does not permit the use of the "." character which can appear in "mailbox" strings.
                        var candidate = displayNames.ToSeparatorList("");
                        // A candidate that fails validation has its whitespace collapsed and is
                        // RFC 2047 decoded. If it is then neither a valid display name nor a valid
                        // email name, a warning is logged, but the address is still kept.
                        if (!NameValidation.ValidateDisplayName(candidate))
                        {
                            // This is a difficult decision.
                            // If the display name is not "valid", then it is "bad" ... so we could reject the header here.

                            candidate = displayNames.ToSeparatorList("");
                            candidate = new Regex(@"\s+").Replace(candidate, m => " ");
                            candidate = DecodeDisplayName(candidate);

                            if (!NameValidation.ValidateDisplayName(candidate)
                                &&
                                !NameValidation.ValidateEmailName(candidate))
                            {
                                Log
                                    .CreateWarning()
                                    .WithSeverity(LogSeverity.forward)
                                    .WithHeader("W2365-05: MAIL participant " + address + " header [" + GetType().Name + "] display name " + candidate.CQuote() + " was invalid.")
                                    .WithData(value)
                                    .Submit();
                            }
                        }

                        // A candidate equal to the address text is not stored as a display name.
                        if (member.DisplayName != candidate && member.Address != candidate)
                        {
                            member.DisplayName = candidate;
                        }
                    }

                    _addresses.Add(member);
                    // Clearing here keeps one address's name from passing to the next address.
                    displayNames.Clear();
                }
                else
                if (token is AngleBracketLeft || token is AngleBracketRight)
                {
                    continue;
                }
                else
                if (token is CommaSeparator || token is Semicolon)
                {
                    // Separators do not clear the collected parts, so name text with no address
                    // after it is joined into the next address's display name.
                    continue;
                }
                else
                {
                    displayNames.Add(token.Value);
                }
            }
        }

        string DecodeDisplayName(string argument)
        {
            // Quotes and whitespace are trimmed before decoding, so a quoted encoded word can be
            // recognised, and trimmed again afterwards for decoded text.
            argument = argument.Trim(new[] { '\'', ' ', '\r', '\n', '\t', '"' });
            argument = new Rfc2047Encoding().Decode(argument);
            argument = argument.Trim(new[] { '\'', ' ', '\r', '\n', '\t', '"' });
            return argument;
        }

        static string MakeValue(IEnumerable<MimeMailAddress> arguments)
        {
            // The method is static because the constructor calls it inside the base-constructor
            // call.
            return arguments.Select(e => e.GetEncodedForHeader()).ToSeparatorList(", ");
        }
    }
}
