/*
 * Implements the "sql" shell command, which runs SQL against the database behind a collection and
 * prints the results. Parse turns the tokens into inline SQL text, an optional script path and the
 * target collection path; the collection defaults to "@" through the constructor. Execute opens
 * that collection and checks that its IO exposes a database. It then calls GetCommandText, which
 * takes the SQL from exactly one source (the script file or the inline words) and rejects both or
 * neither. The results are printed after a header line.
 */
using DORLERIA.Collections;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Common.Data;
using SOLDATRA.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DORLERIA;
using static System.Environment;
using System.IO;
using Newtonsoft.Json;
namespace DORLERIA.Shell.Model
{
    [CommandName("sql")]
    class SQLInstruction : InstructionModel
    {
        public string CommandText { get; set; }
        public PathSpecModel Path { get; set; }
        public PathSpecModel ScriptPath { get; set; }
        public static SQLInstruction Parse(IEnumerable<string> tokens)
        {
            // Phase 0 reads options and SQL words, phase 1 expects the script path that follows -f
            // or -lf, and phase 2 expects the collection path that follows -c. If the tokens end
            // while a path is still expected, that option is dropped without an error.
            int phase = 0;
            var result = new SQLInstruction();
            List<string> commandWords = new List<string>();
            // Set by -l or -lf and applied to the next path read. It is reset after a script path
            // but not after a collection path, so "-l -c x -f y" marks both x and y as local.
            var useLocal = false;
            foreach (var token in tokens)
            {
                switch (phase)
                {
                    case 0:
                        switch (token)
                        {
                            case "-c":
                                phase = 2;
                                break;
                            case "-f":
                                phase = 1;
                                break;
                            case "-lf":
                                phase = 1;
                                useLocal = true;
                                break;
                            case "-l":
                                useLocal = true;
                                break;
                            default:
                                // Every other token becomes SQL, including unknown dash options,
                                // so "select 1" arrives as the words "select" and "1".
                                commandWords.Add(token);
                                break;
                        }
                        break;
                    case 1:
                        result.ScriptPath = new PathSpecModel(token, useLocal);
                        useLocal = false;
                        phase = 0;
                        break;
                    case 2:
                        result.Path = new PathSpecModel(token, useLocal);
                        phase = 0;
                        break;
                }
            }
            // Left null, not empty, when no words were given; GetCommandText tests for null to
            // decide whether inline SQL exists.
            result.CommandText = commandWords.Any() ? commandWords.ToSeparatorList(" ") : null;
            return result;
        }
        public SQLInstruction()
        {
            // Without -c the command targets the "@" collection, which the status command reports
            // as the workspace inventory.
            Path = new PathSpecModel("@", false);
        }
        public override void Execute(IInstructionContext ic)
        {
            // A missing collection throws (see the else branch below), while a collection without
            // database support only produces a warning.
            var ce = ic.Collections.OpenCollection(Path.Segments);
            if (ce != null)
            {
                var io = ce.FS.IO as DORLERIA.Database.INamespaceWithDatabase;
                if (io != null)
                {
                    using (var context = new DbCommandContext(io.GetConnection()))
                    {
                        string commandText, scriptFile;
                        var sb = new StringBuilder();
                        (commandText, scriptFile) = GetCommandText(ic);
                        context.PrepareSQL(commandText);
                        new DataResultTextPrinter().CommandResultsToString(sb, context.Command);
                        // The "-- " prefix turns the header into an SQL comment line; it names the
                        // script path, or repeats the inline SQL itself.
                        ic.Print("-- " + scriptFile);
                        ic.Print(sb.ToString());
                    }
                }
                else
                {
                    Warning(true, "W4350-17: collection " + Path.PathString.Quote() + " does not support SQL.");
                }
            }
            else
            {
                throw new FileNotFoundException("E4582-08: collection not found.");
            }
        }
        private (string scriptText, string scriptFile) GetCommandText(IInstructionContext ic)
        {
            string scriptText, scriptFile;
            // The script file is checked first; giving both a script and inline words is an error,
            // not a precedence rule.
            if (ScriptPath != null)
            {
                if (CommandText != null)
                {
                    throw new ArgumentException("E4968-10: cannot use both command text and file.");
                }
                else
                {
                    // ic.OpenFile resolves ScriptPath, including its local flag from -lf or -l,
                    // and the whole file is read as a single script.
                    using (var reader = new StreamReader(ic.OpenFile(ScriptPath, FileMode.Open)))
                    {
                        scriptText = reader.ReadToEnd();
                        scriptFile = ScriptPath.PathString;
                    }
                }
            }
            else if (CommandText != null)
            {
                scriptText = CommandText;
                // Inline SQL has no file name, so the text itself doubles as the label printed in
                // the header.
                scriptFile = CommandText;
            }
            else
            {
                throw new ArgumentException("E4968-09: command text was not specified.");
            }
            return (scriptText, scriptFile);
        }
    }
}
