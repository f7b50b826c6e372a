using System;
using System.IO;

namespace Common.Logging
{
    /// <summary>
    /// Writes colored lines to the console (standard output, or standard error). All writers share
    /// one SyncRoot, so lines written under it by different writers do not interleave.
    /// </summary>
    public class ConsoleWriter
    {
        private static readonly Object _syncroot = new Object();

        private readonly Boolean _useerror;

        /// <param name="useerror">True to write to standard error instead of standard output.</param>
        public ConsoleWriter(Boolean useerror)
        {
            this._useerror = useerror;
        }

        public Object SyncRoot => _syncroot;

        /// <summary>
        /// The width of the console buffer; 80 when there is no console (output redirected).
        /// </summary>
        public Int32 BufferWidth
        {
            get
            {
                try
                {
                    var width = Console.BufferWidth;
                    return width > 0 ? width : 80;
                }
                catch (IOException)
                {
                    return 80;
                }
            }
        }

        private TextWriter Out => this._useerror ? Console.Error : Console.Out;

        public void Write(String text)
        {
            this.Out.Write(text);
        }

        public void WriteLine(String text)
        {
            this.Out.WriteLine(text);
        }

        public void WriteLine()
        {
            this.Out.WriteLine();
        }

        /// <summary>
        /// Writes a text of several lines, each ended by this console's line end, whatever line
        /// ends ("\r\n", "\n" or "\r") the text had.
        /// </summary>
        public void WriteMultiLine(String text)
        {
            if (text == null)
            {
                return;
            }
            using (var reader = new StringReader(text))
            {
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    this.Out.WriteLine(line);
                }
            }
        }

        public void SetColor(ConsoleColor color)
        {
            Console.ForegroundColor = color;
        }

        public void ClearColor()
        {
            Console.ResetColor();
        }
    }
}
