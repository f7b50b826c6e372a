using System;
using System.Linq;
using System.Xml;
using Common;
using Common.Xml;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network.Services
{
    /// <summary>
    /// Contains the CUBE 5026 funding service.
    /// </summary>
    /// <status>Tested</status>
    internal static class CUBEVoucherFunction
    {
        /// <summary>
        /// Invokes the CUBE voucher function that mints quotas.
        /// </summary>
        /// <param name="fcc">
        /// A <see cref="IFunctionCallContext"/> that represents
        /// the CUBE function call context.
        /// </param>
        /// <param name="content">
        /// A <see cref="byte"/> array that contains the input content, evaluated
        /// by this method.
        /// </param>
        /// <returns>
        /// A <see cref="byte"/> array of rendered <see cref="VoucherStatus"/>
        /// records.
        /// </returns>
        public static byte[] Accept(
            IFunctionCallContext fcc, byte[] content)
        {
            byte[] result = null;
            var ns = (string) null;
            var dom = new XmlDocument();
            // The content is loaded before the try, so unreadable XML throws to the caller instead
            // of producing an error response.
            dom.LoadBinary(content);

            var doce = dom.DocumentElement;
            ns = doce.NamespaceURI;
            QuotaResponse qr;

            try
            {
                // Only the topup-4959 namespace is accepted. Within it, the element name selects
                // the operation.
                switch (ns)
                {
                case "quasadex:service:topup-4959":
                    switch (doce.LocalName)
                    {
                    case "VoucherInquiry":
                        qr = Inquiry(fcc, QuotaRequestFromXml(fcc, doce));
                        break;
                    case "VoucherPush":
                        qr = Transact(fcc, QuotaRequestFromXml(fcc, doce));
                        break;
                    case "VoucherSetup":
                        qr = Setup(fcc, QuotaRequestFromXml(fcc, doce));
                        break;
                    default:
                        throw new NotSupportedException(
                            "E4959-04: request " +
                                doce.LocalName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) +
                                " was not accepted.");
                    }
                    break;
                default:
                    throw new NotSupportedException("E4959-03: document type " +
                        ns.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) +
                        " was not accepted.");
                }
            }
            catch (Exception exception)
            {
                // The whole request document is logged with the warning.
                Log.CreateWarning()
                    .WithHeader("E5026-07: CUBE voucher request error: " +
                        exception.Message)
                    .WithData(dom.OuterXml)
                    .WithExceptionData(exception)
                    .Submit();
                // On failure, the encoded response carries only ErrorMessage, with no limits.
                qr = new QuotaResponse();
                qr.ErrorMessage = exception.ToSummaryString();
            }

            result = EncodeResponse(qr);
            return result;
        }

        /// <summary>
        /// Invokes the CUBE voucher function to setup a voucher.
        /// </summary>
        /// <param name="fcc">
        /// A <see cref="IFunctionCallContext"/> that represents
        /// the CUBE function call context.
        /// </param>
        /// <param name="request">
        /// A <see cref="QuotaRequest"/> that represents the request parameters.
        /// </param>
        /// <returns>
        /// A <see cref="QuotaResponse"/> that represents the rendered response.
        /// </returns>
        /// <status>Tested</status>
        private static QuotaResponse Setup(
            IFunctionCallContext fcc, QuotaRequest request)
        {
            // Setup needs full permission and uses the dispatcher's database accessor. Inquiry and
            // Push run on the caller's own accessor with no check here.
            CUBEFunctionDriver.CheckAccess(fcc, PermissionLevel.All);
            QuotaResponse result;
            var da = fcc.Dispatcher.GetDatabaseAccessor(null);
            result = da.Quota(request);
            return result;
        }

        /// <summary>
        /// Invokes the CUBE voucher function to transact a voucher.
        /// </summary>
        /// <param name="fcc">
        /// A <see cref="IFunctionCallContext"/> that represents
        /// the CUBE function call context.
        /// </param>
        /// <param name="request">
        /// A <see cref="QuotaRequest"/> that represents the request parameters.
        /// </param>
        /// <returns>
        /// A <see cref="QuotaResponse"/> that represents the rendered response.
        /// </returns>
        /// <status>Tested</status>
        private static QuotaResponse Transact(
            IFunctionCallContext fcc, QuotaRequest request)
        {
            var result = fcc.DA.Quota(request);
            // Cached access for the user is invalidated after a push, because the quota may have
            // changed.
            fcc.Dispatcher.InvalidateAccess(new string[] { request.AffectedUserName });
            return result;
        }

        /// <summary>
        /// Invokes the CUBE voucher function to inquire about a voucher.
        /// </summary>
        /// <param name="fcc">
        /// A <see cref="IFunctionCallContext"/> that represents
        /// the CUBE function call context.
        /// </param>
        /// <param name="request">
        /// A <see cref="QuotaRequest"/> that represents the request parameters.
        /// </param>
        /// <returns>
        /// A <see cref="QuotaResponse"/> that represents the rendered response.
        /// </returns>
        /// <status>Tested</status>
        private static QuotaResponse Inquiry(
            IFunctionCallContext fcc, QuotaRequest request)
        {
            return fcc.DA.Quota(request);
        }

        /// <summary>
        /// Encodes a <see cref="QuotaResponse"/> to XML.
        /// </summary>
        /// <param name="qr">
        /// A <see cref="QuotaResponse"/> that represents the response
        /// to serialize.
        /// </param>
        /// <returns>
        /// A <see cref="byte"/> array of rendered <see cref="VoucherStatus"/>
        /// records.
        /// </returns>
        /// <status>Tested</status>
        private static byte[] EncodeResponse(QuotaResponse qr)
        {
            var result = (byte[]) null;
            var dom = new XmlDocument();
            var doce = dom.CreateElement("VoucherStatus");
            dom.AppendChild(doce);

            string em;
            if (null != (em = qr.ErrorMessage))
                doce.SetAttribute("ErrorMessage", em);

            VoucherStatus vs;
            // Only the first VoucherStatus item is encoded, and other items are dropped. With no
            // items, only ErrorMessage can appear.
            if (null != qr.Items && null != (vs =
                qr.Items.OfType<VoucherStatus>().FirstOrDefault()))
            {
                doce.SetAttribute("CapacityLimit",
                    vs.CapacityLimit.ToString());
                doce.SetAttribute("QuotaLimit",
                    vs.QuotaLimit.ToString());
            }

            // The reply is the XML text encoded as UTF-8.
            result = dom.OuterXml.ToUTF8();
            return result;
        }

        /// <summary>
        /// Converts the specified XML to a CUBE quota request.
        /// </summary>
        /// <param name="fcc">
        /// A <see cref="IFunctionCallContext"/> that represents
        /// the CUBE function call context.
        /// </param>
        /// <param name="q">
        /// An <see cref="XmlElement"/> that represents the request XML.
        /// </param>
        /// <returns>
        /// A <see cref="QuotaRequest"/> that represents the request.
        /// </returns>
        private static QuotaRequest QuotaRequestFromXml(
            IFunctionCallContext fcc, XmlElement q)
        {
            var result = new QuotaRequest();

            // The element name must also parse as an Action value, so "VoucherPush" has to match a
            // member name exactly.
            if (!Enum.TryParse(q.LocalName, out result.Action))
                throw new ArgumentException("E4960-01: CUBE voucher " +
                    "action unsupported.");

            // The affected user is always the ticket holder and never a value from the XML. A null
            // Ticket throws here.
            result.AffectedUserName = fcc.Ticket.UserName;
            result.VoucherCode = q.ReadAttributeString("VoucherCode", false, null);

            string qt;
            // Optional attributes that are absent leave the request fields at their defaults.
            if (null != (qt = q.ReadAttributeString("Quota", true, null)))
                result.QuotaRequested = CapacityConverter.ParseQuota(qt);

            string us;
            if (null != (us = q.ReadAttributeString("UserNameRestriction", true, null)))
                result.UserNameRestriction = ConvertToSQLWildcard(us);

            string cp;
            if (null != (cp = q.ReadAttributeString("Capacity", true, null)))
                result.CapacityRequested = CapacityConverter.ParseCapacity(cp);

            return result;
        }

        /// <summary>
        /// Converts a CUBE user wildcard expression to SQL.
        /// </summary>
        /// <param name="argument">
        /// A <see cref="string"/> that represents the wildcard query.
        /// </param>
        /// <returns>
        /// A <see cref="string"/> that represents the converted SQL query.
        /// </returns>
        private static string ConvertToSQLWildcard(string argument)
        {
            // Only "*" is mapped, so "ab*" becomes "ab%". Any "%" or "_" already present passes
            // through unchanged as an SQL wildcard.
            return argument
                .Replace('*', '%');
        }
    }
}
