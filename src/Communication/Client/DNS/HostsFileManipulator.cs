/*
 * Rewrites the Windows hosts file so that a block delimited by "# <section> BEGIN" and "#
 * <section> END" comment lines holds exactly the given name-to-address pairs. UpdateSection copies
 * the file line by line into a temporary file. Along the way it replaces the old block in place,
 * or appends a new block at the end when none exists. It then swaps the temporary file in with
 * File.Replace and keeps the previous file as hosts.bak.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;

using Common;

namespace Communication.Client.DNS {
    /// <summary>
    /// Reads, writes, and manipulates host entries on the client's hosts file.
    /// </summary>
    /// <remarks>
    /// The hosts file is typically found here: ~\Windows\System32\drivers\etc\
    /// </remarks>
    public class HostsFileManipulator {
        public string SectionName { get; }

        public HostsFileManipulator(string sectionname = null) {
            // A null section name falls back to "QUASADEX".
            SectionName = sectionname ?? "QUASADEX";
        }
        public void UpdateSection(IReadOnlyDictionary<string, IPAddress> hosts) {
            string folder;
            string fullpath;
            string temppath;
            string backuppath;
            string line;
            bool deletesection;
            bool sectionwritten;

            deletesection = false;
            sectionwritten = false;

            // Keeping the temporary and backup files in the same folder as hosts keeps them on the
            // same volume, which File.Replace needs.
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "system32", "drivers", "etc");
            fullpath = Path.Combine(folder, "hosts");
            temppath = Path.Combine(folder, "__hosts.update");
            backuppath = Path.Combine(folder, "hosts.bak");

            using (StreamReader reader = new StreamReader(fullpath))
            using (StreamWriter writer = new StreamWriter(temppath)) {
                while ((line = reader.ReadLine()) != null) {
                    if (line.StartsWith("#")) {
                        // The first BEGIN marker writes the new block in its place and starts
                        // skipping the old lines, markers included, until the matching END. A
                        // second BEGIN after that block has closed throws, while one inside the
                        // block is dropped with it.
                        if (!deletesection && line.StartsWith("# " + SectionName + " BEGIN")) {
                            if (sectionwritten) {
                                throw new InvalidOperationException("E2409-14: hosts file section malformed.");
                            }
                            deletesection = true;
                            sectionwritten = true;
                            WriteSection(writer, hosts);
                        } else if (deletesection && line.StartsWith("# " + SectionName + " END")) {
                            deletesection = false;
                        } else if (!deletesection) {
                            writer.WriteLine(line);
                        }
                    } else {
                        // Every line after a BEGIN that has no END is skipped, so the file then
                        // ends with the new block.
                        if (!deletesection) {
                            writer.WriteLine(line);
                        }
                    }
                }

                // When no block existed, the new one is appended after all original lines.
                if (!sectionwritten) {
                    WriteSection(writer, hosts);
                }
            }

            // File.Delete does nothing when hosts.bak is missing; File.Replace then moves the temp
            // file over hosts and saves the old hosts as the backup.
            File.Delete(backuppath);
            File.Replace(temppath, fullpath, backuppath);

            Common.Log
                .CreateDebug()
                .WithHeader("M2437-11: NTV network configuration HOSTS file updated {0} item(s).", hosts.Count)
                .WithData(hosts.Select(e => e.Key + " " + e.Value).ToSeparatorList("\n"))
                .Submit();
        }
        private void WriteSection(StreamWriter writer, IReadOnlyDictionary<string, IPAddress> hosts) {
            writer.WriteLine("# " + SectionName + " BEGIN");

            foreach (KeyValuePair<string, IPAddress> pair in hosts) {
                writer.WriteLine(pair.Value + " " + pair.Key);
            }

            writer.WriteLine("# " + SectionName + " END");
        }
    }

}
