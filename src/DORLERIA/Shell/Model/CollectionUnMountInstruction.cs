/*
 * Unmounts one or more collections named on the command line. Parse collects every non-option
 * token as a path and rejects all options. ExecuteAsync unmounts the paths one after another in
 * the order given.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

using Common;

using static Common.StringExtensions;


namespace DORLERIA.Shell.Model
{
    [CommandName("collection-unmount", "unmount")]
    public class CollectionUnMountInstruction : InstructionModelAsync
    {
        public List<PathSpecModel> FileNames { get; }


        public CollectionUnMountInstruction()
        {
            FileNames = new List<PathSpecModel>();
        }


        public static CollectionUnMountInstruction Parse(IEnumerable<string> tokens)
        {
            int state = 1;
            const int STATE_FIELD = 1;

            var m = new CollectionUnMountInstruction();
            foreach (var token in tokens)
            {
                if (STATE_FIELD == state) // command-line arguments
                {
                    if (token.StartsWith("-"))
                    {
                        switch (token)
                        {
                            // No switch is defined, so any token starting with "-" throws.
                            default: throw new ArgumentException("E4337-23: mount switch " + token.Quote() + " was not accepted.");
                        }
                    }
                    else
                    {
                        m.FileNames.Add(new PathSpecModel(token));
                    }
                }
            }
            return m;
        }


        /// <summary>
        /// Each unmount is awaited before the next starts, and an exception stops the remaining
        /// ones; with no paths nothing happens. Each path is re-parsed from its PathString by
        /// PathBuilder.
        /// </summary>
        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            foreach (var sfn in FileNames)
            {
                await ic.Collections.UnMount(Common.PathBuilder.Parse(sfn.PathString));
            }
        }
    }
}
