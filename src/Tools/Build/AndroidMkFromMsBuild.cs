/*
 * Generates jni/android.mk under the project destination from an embedded template. Compiled
 * sources from the loaded MSBuild document become "../"-prefixed, forward-slash paths. Header
 * locations become a set of distinct directories. The template's #(NAME) placeholders for these
 * two lists are replaced, and all other placeholders are left unchanged.
 */
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Linq;
using System.Reflection;

namespace Tools.Build
{
    public class AndroidMkFromMsBuild
    {
        public static void GenerateAndroidJni(MsBuildProjectLoader project)
        {
            var dom = project.DOM;
            var ns  = project.DOM.NSMGR;

            var includes = new HashSet<string>();
            var sources  = new List<string>();

            foreach(XmlElement e in dom.SelectNodes("//z:ClCompile[@Include]", ns)) {
                var file = e.GetAttribute("Include");
                sources.Add("../" + NormalizePath(file));
            }

            foreach(XmlElement e in dom.SelectNodes("//z:ClInclude[@Include]", ns)) {
                var file = e.GetAttribute("Include");
                // Only each header's directory is kept, and the set removes repeats. For example,
                // "inc\a.h" and "inc\b.h" give one entry "inc". A header without a directory gives
                // an empty string and is skipped.
                file = Path.GetDirectoryName(file);
                if(!string.IsNullOrEmpty(file))
                    includes.Add(file);
            }

            var template = ReadTemplateText();

            // Matches placeholders such as #(R4472_SOURCES); group 1 captures the identifier of
            // word characters and hyphens.
            var replacer = new Regex(@"\#\(([\w\-_]+)\)");
            template = replacer.Replace(template, (Match m) => {
                var id = m.Groups[1].Value;

                switch(id) {
                // The value begins with a backslash and CRLF so the make variable continues on the
                // next line. The separator puts " \", CRLF and three spaces between entries,
                // placing each path on its own line.
                case "R4472_SOURCES" : 
                    return @"\" + "\r\n   "
                         + sources.ToSeparatorList(@" \" + "\r\n   ");
                
                case "R4472_INCLUDES" :
                    // Each directory becomes "$(LOCAL_PATH)/../dir" with forward slashes.
                    return @"\" + "\r\n   "
                         + includes.Select(p => TranslateIncludePath(p)).ToSeparatorList(@" \" + "\r\n   ");

                default:
                    return m.Value;
                }
            });

            var path = project.Destination;
            path = Path.Combine(path, "jni");
            Directory.CreateDirectory(path);
            path = Path.Combine(path, "android.mk");
            // Any existing android.mk is overwritten; CreateDirectory above does nothing when jni
            // already exists.
            File.WriteAllText(path, template);
            Log.Information("M4472-01: generated {0}.", path.Quote(QuoteFormat.SingleQuoteEscapeDuplicate));
        }

        static string TranslateIncludePath(string path)
            => "$(LOCAL_PATH)/../" + NormalizePath(path);

        static string NormalizePath(string filename)
            => filename.Replace('\\', '/');

        static string ReadTemplateText()
        {
            var asm = typeof(AndroidMkFromMsBuild).Assembly;
            // The resource stream and reader are both disposed once the whole text has been read.
            using(var hr = asm.GetResourceStream("AndroidMkTemplate.txt")) {
                using(var sr = new StreamReader(hr)) {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
