/*
 * Builds the shell commands that install an application. It resolves the application's manifest by
 * name and emits one mount command that points at the manifest's collection URI. A valid
 * identifier is looked up as application-<name>.xml, preceded by a -debug variant when debug is
 * enabled. The lookup checks the settings directory first, then the assembly's resources, and the
 * first manifest that reads successfully wins. Read failures are collected and thrown together in
 * an AggregateException if nothing is found; names that are not identifiers throw
 * NotImplementedException.
 */
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Common;

using DORLERIA.Manifest;
using DORLERIA.Configuration;

namespace DORLERIA.Shell
{
    internal class DORLERIAApplicationSetup
    {
        public bool IsDebugEnabled { get; set; }
        public DORLERIAApplicationSetup(bool appdebug = false)
        {
            this.IsDebugEnabled = appdebug;
        }

        public IEnumerable<string> GetInstallCommands(string application, string mountpath = null)
        {
            IPublicationManifestTemplate source;
            var command = new List<string>();
            source = LoadApplicationManifest(application);

            // A null mountpath defaults to application/<name>, so "notes" mounts at
            // application/notes.
            command.Add($@"mount {source.CollectionURI} -a -w- -f {mountpath ?? "application/" + application}");

            return command;
        }

        IPublicationManifestTemplate LoadApplicationManifest(string application)
        {
            IPublicationManifestTemplate manifest;

            // Only identifier-shaped names are supported; any other value throws.
            if (NameValidation.ValidateIdentifier(application))
            {
                manifest = LoadApplicationManifestByID(application);
            }
            else
            {
                throw new System.NotImplementedException($@"R4809-03: TODO: read application manifest from {application}.");
            }

            return manifest;
        }

        IPublicationManifestTemplate LoadApplicationManifestByID(string application)
        {
            Stream instream;

            var searchitems = new List<string>();
            var findissues = new List<System.Exception>();

            IPublicationManifestTemplate manifest = null;
            string itinerary = null;

            if (IsDebugEnabled)
            {
                // The debug file is added first, so it takes precedence over the regular manifest.
                searchitems.Add($@"application-{application}-debug.xml");
            }
            searchitems.Add($@"application-{application}.xml");

            // user configuration
            foreach (var resourcename in searchitems)
            {
                // With debug off and the name "notes", only
                // SettingsDirectory/application-notes.xml is checked.
                itinerary = Path.Combine(DORLERIAConfiguration.SettingsDirectory, resourcename);
                if (File.Exists(itinerary))
                {
                    try
                    {
                        using (instream = File.OpenRead(itinerary))
                        {
                            manifest = XmlManifestFactory.Read(instream);
                            // Leaves the loop on the first successful read, and the using block
                            // still closes the stream.
                            break;
                        }
                    }
                    catch (System.Exception loaderror)
                    {
                        // Wraps the error with the path and keeps it, so one bad file does not
                        // stop the search.
                        loaderror = new System.ApplicationException($"E4809-06: application manifest reading error {itinerary.Quote()}, ignored.", loaderror);
                        findissues.Add(loaderror);
                    }
                }
            }

            // system configuration
            if (manifest == null)
            {
                // Resources are tried only when no settings file produced a manifest, so a user
                // file overrides the built-in one.
                foreach (var resourcename in searchitems)
                {
                    itinerary = resourcename;

                    try
                    {
                        // Any exception while getting or reading the resource is caught and
                        // recorded like a file error.
                        using (instream = this.GetType().Assembly.GetResourceStream(resourcename))
                        {
                            manifest = XmlManifestFactory.Read(instream);
                            break;
                        }
                    }
                    catch (System.Exception loaderror)
                    {
                        loaderror = new System.ApplicationException($"E4809-06: application manifest resourceacquisition error {itinerary.Quote()}, ignored.", loaderror);
                        findissues.Add(loaderror);
                    }
                }
            }

            // Because the loop breaks on success, itinerary still holds the path or resource name
            // that produced the manifest.
            if (manifest != null)
            {
                Log.CreateDebug()
                    .WithHeader($"M4809-07: DORLERIA application {application.Quote()} manifest found in {itinerary.Quote()}:")
                    .WithData(manifest.ToDebugString())
                    .Submit();
            }
            else
            {
                // Carries every read error collected from both passes, so each cause stays
                // visible.
                throw new System.AggregateException($"E4809-09: DORLERIA application {application.Quote()} not found.", findissues);
            }

            return manifest;
        }

    }
}
