/*
 * Turns the credential and session objects the server holds into a SessionAuthenticationData
 * record, and separately checks such a record for its required fields. CreateFrom dispatches on
 * the argument's runtime type, filling Origin, UPN and Realm, and on some branches Format, KeyID
 * and Certificate. An existing record is returned as it is, and any other type throws. ValidateSAD
 * is not called by CreateFrom; of the building branches, only the authentication-context path sets
 * KeyID.
 */
using System;

using Common;

using Communication.Interfaces;

using Security;
using Security.Interfaces.Authentication;
using Security.Methods;

namespace Communication.Server.Authentication
{
    public class SessionAuthenticationDataFactory
    {
        public static SessionAuthenticationData CreateFrom(object argument)
        {
            SessionAuthenticationData sad;

            // Order matters: an object implementing several of these interfaces takes the first
            // branch whose test it matches.
            if (argument is IPasswordContextCredentials pcc)
            {
                // Only password-method contexts are accepted; other methods throw rather than
                // falling through to the later branches.
                if (pcc.Method is PasswordMethod)
                {
                    sad = new SessionAuthenticationData() {
                        Origin = pcc,
                        Realm = pcc.HostIdentity.Name,
                        UPN = pcc.AuthenticatedName,
                    };
                }
                else
                {
                    throw new ArgumentException("E2195-03: password context is not valid.");
                }
            }
            else if (argument is IAuthenticationContextCredentials acs)
            {
                sad = CreateFromAuthenticationContext(acs);
            }
            else if (argument is IAuthenticationSession aps)
            {
                sad = new SessionAuthenticationData() {
                    Origin = aps,
                    UPN = aps.AuthenticatedName,
                    Format = "F2622-21",
                    Realm = "local",
                };
            }
            else if (argument is SessionAuthenticationData sad2)
            {
                // The same instance is returned, not a copy, so later changes by the caller are
                // visible through the result.
                sad = sad2;
            }
            else if (argument is ISecurityPrincipal principal)
            {
                sad = new SessionAuthenticationData()
                {
                    Origin = principal,
                    /* this was added, and may be wrong; it's to support the creation from [ClaimSession] */
                    UPN = principal.Name, 
                    Format = "F2861-17",
                    Realm = "local",
                };
            }
            else
            {
                // A null argument also ends here, because no is-test matches null.
                throw new ArgumentException("E2195-04: unable to use [" + argument + "] to create SAD.");
            }
            
            return sad;
        }

        public static SessionAuthenticationData ValidateSAD(SessionAuthenticationData argsad)
        {
            // The checks run in this order, so only the first missing field is reported.
            if (!NameValidation.ValidateBase32Identifier(argsad.KeyID))
                throw new ArgumentException ( "E2195-11: SAD missing key-identifier." );

            if (String.IsNullOrWhiteSpace(argsad.UPN))
                throw new ArgumentException ( "E2195-12: SAD missing authenticated-name." );

            if (String.IsNullOrWhiteSpace(argsad.Realm))
                throw new ArgumentException ( "E2195-13: SAD missing realm." );

            // Returns the same instance, which allows chaining on CreateFrom's result.
            return argsad;
        }

        private static SessionAuthenticationData CreateFromAuthenticationContext (
            IAuthenticationContextCredentials acs
        )
        {
            var sad = (SessionAuthenticationData)null;

            // If the remote principal also exposes a validation status, ValidateStatus runs before
            // any of its fields are read.
            var remoteprincipal = acs.Remote;
            (remoteprincipal as IPrincipalValidationStatus)?.ValidateStatus();
            
            /* if the abonent is another device, you use the primary name */
            string upn;
            // Device peers are named by their primary name, other peers by Name.
            if (acs.IsDevice)
                upn = remoteprincipal.GetPrimaryName();
            else
                upn = remoteprincipal.Name;
            
            sad = new SessionAuthenticationData();
            {
                sad.Origin = acs;
                sad.Format = "quasadex:sad:2195-07"; // SAD dd 17-08-2015 (F2195-07)
                sad.KeyID = remoteprincipal.KeyID;
                sad.UPN = upn;
                // Realm comes from the local principal's name, not from the remote principal.
                sad.Realm = acs.Local.Name;
                // Stores the remote principal's certificate as raw bytes.
                sad.Certificate = remoteprincipal.Certificate.GetBytes();
            };

            return sad;
        }
    }
}
