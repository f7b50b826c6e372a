/*
 * Encodes group certificate data to BER bytes and decodes it back, signing on encode and checking
 * signatures on decode. The encoded form is a sequence of a body (version 1, group URI, assertion
 * sequence) and a sequence of signatures, and each signature covers the body's outer bytes.
 * Subclasses supply ResolveSigner, which maps a signer reference to the certificate used for both
 * PKCS#1 signing and verification. Subclasses may also override the user name and URI checks.
 * Decoding does not reject bad signatures: each one records whether it verified and any error, and
 * failures only produce warnings.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Security.Interfaces;
using Security.Certificates;
using Security.P4536.Data;
using System.Collections.Generic;
using Serialization.BER;
using Common;
using System.Linq;

namespace Security.P4536
{
    public abstract class GroupCertificateSerializerBase
    {
        /// <summary>
        /// Returns the certificate for a signer, or null when it is unknown; null makes signing
        /// throw and makes verification record an error.
        /// </summary>
        protected abstract X509Certificate2 ResolveSigner(GroupSignerReference signer);

        /// <summary>
        /// Constructed context-specific [1] tag, which EncodeAssertion writes for a subgroup;
        /// DecodeAssertion compares children against it to spot that optional field.
        /// </summary>
        public static Tag CustomTag1 = new X690Tag(TagClass.CONTEXT, true, 1);

        /// <summary>
        /// Submits a log warning with the given header and data, but only when condition is true.
        /// </summary>
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateWarning().WithHeader(message).WithData(data).Submit();
        }

        /// <summary>
        /// Builds the body first so its bytes can be signed, then fills in VerifyData for each
        /// signature that lacks it and wraps body and signatures in an outer sequence. Signatures
        /// that already carry VerifyData are emitted as they are, without re-signing. Throws if the
        /// group URI is not absolute or any assertion has an empty user name.
        /// </summary>
        public byte[] EncodeGMC(GroupCertificateData argument)
        {
            var body = BERNode.CreateSequence(argument.Assertions.Select(EncodeAssertion).ToArray());
            
            var nbodydata = new List<BERNode>();

            nbodydata.Add(BERNode.CreateSignedInteger(1));
            nbodydata.Add(BERNode.CreateUTF8String(ValidateGroupURI(argument.GroupURI)));
            nbodydata.Add(body);

            var nbody = BERNode.CreateSequence(nbodydata.ToArray());
            // The signed bytes are the body sequence including its tag and length, the same span
            // DecodeGMC takes from the parsed body.
            var tobesigned = nbody.GetOuterBytes();

            foreach (var signature in argument.Signatures)
                if (signature.VerifyData == null)
                    ComputeSignature(tobesigned, signature);

            var nsignatures = BERNode.CreateSequence(argument.Signatures.Select(s => EncodeSignature(tobesigned, s)).ToArray());
                
            var ncontainer = BERNode.CreateSequence(nbody, nsignatures);
            var data = ncontainer.GetOuterBytes();

            return data;
        }

        /// <summary>
        /// Expects exactly two top-level nodes, body then signatures: a third throws E4536-23 and
        /// fewer throws E4536-24. Each signature is then checked against the body's outer bytes and
        /// only flagged, not rejected, when it fails.
        /// </summary>
        public GroupCertificateData DecodeGMC(byte[] argument)
        {            
            var result = new GroupCertificateData();

            var tobesigned = (byte[])null;

            var input = BERNode.Parse(argument);
            // index holds the next expected node: 1 for the body, 2 for the signatures, 0 once
            // both are read.
            var index = 1;

            foreach (var node in input.Nodes)
            {                
                switch(index)
                {
                    case 1: 
                        DecodeBody(result, node);
                        tobesigned = node.GetOuterBytes();
                        index = 2; 
                        break;

                    case 2: 
                        result.Signatures = DecodeSignatures(node).ToList();
                        index = 0; 
                        break;

                    default: throw new ArgumentException("E4536-23: group certificate malformed.");
                }
            }

            if (index != 0) throw new ArgumentException("E4536-24: group certificate malformed.");

            foreach (var signature in result.Signatures) 
                ValidateSignature(tobesigned, signature);

            return result;
        }

        /// <summary>
        /// Reads the version, the group URI and the assertions in that order, and a fourth child
        /// throws E4536-27. The version is read but not stored, and missing trailing children leave
        /// their fields unset without an error.
        /// </summary>
        void DecodeBody(GroupCertificateData result, BERNode container)
        {
            var next = 1;

            foreach (var node in container.Nodes)
            {
                switch (next)
                {
                    case 1: var version = node.GetInt32(); next = 2; break;
                    case 2: result.GroupURI = node.GetUTF8String(); next = 3; break;
                    case 3: result.Assertions = DecodeAssertions(node).ToList(); next = 0; break;
                    default: throw new ArgumentException("E4536-27: group certificate malformed.");
                }
            }
        }

        /// <summary>
        /// Emits the user name and signature bytes, then the algorithm as [1] and the key
        /// identifier as [2], each only when non-null; DecodeSignature reads these back by tag
        /// number.
        /// </summary>
        BERNode EncodeSignature(byte[] tobesigned, GroupCertificateSignature signature)
        {
            var content = new List<BERNode>();

            content.Add(BERNode.CreateUTF8String(signature.Signer.UserName));
            content.Add(BERNode.CreateOctetString(signature.VerifyData));

            if (signature.Algorithm is string algorithm)
                content.Add(BERNode.CreateContextSpecific(1, BERNode.CreateUTF8String(algorithm)));

            if (signature.Signer.KeyIdentifier is string keyidentifier)
                content.Add(BERNode.CreateContextSpecific(2, BERNode.CreateUTF8String(keyidentifier)));

            return BERNode.CreateSequence(content.ToArray());
        }

        /// <summary>
        /// Requires the user name and then the signature bytes; later children must be [1]
        /// algorithm or [2] key identifier, and other tags throw E4536-29. Fewer than two children
        /// throw E4536-30.
        /// </summary>
        GroupCertificateSignature DecodeSignature(BERNode container)
        {
            var index = 1;
            var signature = new GroupCertificateSignature();

            foreach (var node in container.Nodes)
            {
                switch (index)
                {
                    case 1:
                        signature.Signer = new GroupSignerReference();
                        signature.Signer.UserName = node.GetUTF8String();
                        // The default key identifier is the text after the first slash, e.g.
                        // "user/k1/x" gives "k1" and "user" gives null; a later [2] node overrides
                        // it.
                        signature.Signer.KeyIdentifier = signature.Signer.UserName.Split('/')
                            .Skip(1).FirstOrDefault();
                        index = 2;
                        break;

                    case 2: 
                        signature.VerifyData = node.Value; 
                        index = 0;
                        break;

                    default:
                        switch (node.Tag.Number)
                        {
                            case 1: signature.Algorithm = node.Nodes[0].GetUTF8String(); break;
                            case 2: signature.Signer.KeyIdentifier = node.Nodes[0].GetUTF8String(); break;
                            default: throw new ArgumentException($"E4536-29: group certificate malformed, extension tag {node.Tag.Number} was not supported.");
                        }
                        break;
                }
            }

            if (index != 0) throw new ArgumentException("E4536-30: group certificate malformed.");

            return signature;
        }

        /// <summary>
        /// Decodes lazily, so errors surface only on enumeration, which DecodeGMC forces at once
        /// with ToList.
        /// </summary>
        IEnumerable<GroupCertificateSignature> DecodeSignatures(BERNode container)
        {
            foreach (var node in container.Nodes)
            {
                var signature = DecodeSignature(node);
                yield return signature;
            }
        }

        /// <summary>
        /// Marks the attempt, then verifies the bytes with PKCS#1 against the resolved certificate.
        /// Any exception, including an unresolved signer, is logged and kept in ValidationError
        /// instead of propagating, and IsValid keeps its prior value, false for a fresh decode. A
        /// false result logs a second warning.
        /// </summary>
        void ValidateSignature(byte[] tobesigned, GroupCertificateSignature signature)
        {
            signature.WasValidationAttempted = true;

            try
            {
                var cert = ResolveSigner(signature.Signer);

                if (cert != null)
                    signature.IsValid = PKCS1.VerifyPKCS1Signature(cert, tobesigned, signature.VerifyData);

                else throw new ApplicationException($"E4538-03: group certificate signer {signature.Signer.UserName?.Quote()} was not resolved.");
            }
            catch (Exception ex)
            {
                Warning(true, $"W4538-02: signature validation error: {ex.Message}", ex);

                signature.ValidationError = ex;
            }

            if (!signature.IsValid)
                Warning(true, "E4537-01: signature validation failed, ignored.");
        }

        /// <summary>
        /// Signs the body bytes with the resolved signer's certificate; an unresolved signer throws
        /// and aborts EncodeGMC.
        /// </summary>
        void ComputeSignature(byte[] tobesigned, GroupCertificateSignature signature)
        {
            var cert = ResolveSigner(signature.Signer);

            if (cert != null)
                signature.VerifyData = PKCS1.ComputePKCS1Signature(cert, tobesigned);

            else throw new ApplicationException($"E4538-04: group certificate signer {signature.Signer?.UserName.Quote()} was not resolved.");
        }

        /// <summary>
        /// Writes the optional subgroup as [1], then the user name, which must be non-empty, then
        /// the role.
        /// </summary>
        BERNode EncodeAssertion(GroupCertificateAssertion a)
        {
            var l = new List<BERNode>();

            if (a.SubGroup is string subgroup)
                l.Add(BERNode.CreateContextSpecific(1, BERNode.CreateUTF8String(subgroup)));

            l.Add(BERNode.CreateUTF8String(ValidateUserName(a.UserName)));
            l.Add(BERNode.CreateUTF8String(a.Role));

            return BERNode.CreateSequence(l.ToArray());
        }

        IEnumerable<GroupCertificateAssertion> DecodeAssertions(BERNode container)
        {
            foreach (var node in container.Nodes)
                yield return DecodeAssertion(node);
        }

        /// <summary>
        /// Walks the children with index 1 for the optional subgroup, 2 for the user name, 3 for
        /// the role and 0 when done. If the first child is not tagged [1], the same child is
        /// retried as the user name; e.g. children ("u", "r") give UserName u and Role r. A child
        /// after the role throws E4536-25, and a missing user name or role throws E4536-26.
        /// </summary>
        GroupCertificateAssertion DecodeAssertion(BERNode container)
        {
            var index = 1;
            var result = new GroupCertificateAssertion();

            foreach (var node in container.Nodes)
            {
                // The loop lets continue re-run the switch on the same node; the break at its end
                // leaves after one pass.
                while (true)
                {
                    switch (index)
                    {
                        case 1:
                            if (node.Tag == CustomTag1)
                            {
                                result.SubGroup = node.Nodes[0].GetUTF8String();
                                index = 2;
                            }
                            else { index = 2; continue; }
                            break;

                        case 2: result.UserName = node.GetUTF8String(); index = 3; break;
                        case 3: result.Role = node.GetUTF8String(); index = 0; break;
                        case 0: throw new ArgumentException("E4536-25: group certificate malformed.");
                    }

                    break;
                }
            }

            if (index != 0) throw new ArgumentException("E4536-26: group certificate malformed.");

            return result;
        }

        /// <summary>
        /// Rejects null or empty user names and returns the rest unchanged.
        /// </summary>
        protected virtual string ValidateUserName(string argument)
        {
            if (string.IsNullOrEmpty(argument))
                throw new ArgumentException("E4536-18: missing or malformed username.");

            return argument;
        }

        /// <summary>
        /// Accepts only strings that parse as absolute URIs, e.g. "urn:g" but not "group/a".
        /// </summary>
        protected virtual string ValidateGroupURI(string argument)
        {
            if (!Uri.TryCreate(argument, UriKind.Absolute, out var _))
                throw new ArgumentException("E4537-14: missing or malformed group-uri.");

            return argument;
        }
    }
}
