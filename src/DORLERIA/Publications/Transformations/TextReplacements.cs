/*
 * Replaces ${name} placeholders in UTF-8 text with property values from the transformation
 * context. The whole source is read into memory, rewritten, encoded again into a memory stream and
 * copied to the destination.
 */
using Common;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DORLERIA.Publications.Transformations
{
    internal class TextReplacements : Abstract.ContentTransformation
    {
        public override async Task Transform(ITransformationContext context, Stream source, Stream destination)
        {
            // Disposing the reader also closes the source stream.
            using (StreamReader r = new StreamReader(source, Encoding.UTF8))
            using (MemoryStream ms = new MemoryStream())
            using (StreamWriter w = new StreamWriter(ms, Encoding.UTF8))
            {
                string input = r.ReadToEnd();
                string output = ApplyReplacements(context, input);
                w.Write(output);
                w.Flush();
                // Rewinds the buffer so the copy starts at the first written byte.
                ms.Position = 0;
                await ms.CopyToAsync(destination);
            }
        }

        private string ApplyReplacements(ITransformationContext context, string argument)
        {
            // Names are word characters only, and an unknown name keeps the placeholder text.
            // Example: with property title set to Home, 'Hi ${title}' becomes 'Hi Home'.
            return new Regex(@"\${(\w+)}").Replace(argument, m => EvaluateReplacement(context, m.Groups[1].Value, m.Value));
        }

        private string EvaluateReplacement(ITransformationContext context, string propname, string original)
        {
            string result = context.GetProperty(propname);
            if (result == null)
            {
                Warning(true, $"E4425-04: text replacement property {propname.Quote()} was not supported.");
                result = original;
            }
            return result;
        }
    }
}
