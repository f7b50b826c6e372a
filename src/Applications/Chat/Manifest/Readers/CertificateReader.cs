/*
 * Reads a certificate file into a manifest result of kind "certificate". Its content is the
 * certificate status and its URI is the rooted request path.
 */
using Applications.Chat.Data;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Applications.Chat.Converters;
using DORLERIA.Publications;
using Common;
using Applications.Chat.Manifest.Abstract;

namespace Applications.Chat.Manifest.Readers
{
    class CertificateReader : IManifestReader
    {
        public ManifestResult Read(Stream content, ManifestReaderParameters parameters)
        {
            var result = new ManifestResult();
            result.ResultKind = "certificate";
            result.Content= ChatCertificateConverter.GetCertificateStatus(this.LoadCertificate(content));
            result.URI = parameters.Path.ToRootedPath();
            return result;
        }

        X509Certificate2 LoadCertificate(Stream content)
        {
            X509Certificate2 credential;
            // The input is copied into memory because the certificate is built from a byte array;
            // the input stream itself is not disposed here.
            using(var buffer = new MemoryStream())
            {
                content.CopyTo(buffer);
                credential = new X509Certificate2(buffer.ToArray());
            }
            return credential;
        }
    }
}
