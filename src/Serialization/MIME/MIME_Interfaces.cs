/*
 * Contracts for streaming MIME handling: a parser fed byte ranges, a parsing context receiving
 * headers, boundary checks, completions, errors and warnings, a context that walks nested parts
 * with content, headers and digests, and a header with name and values.
 */
namespace Serialization.MIME
{
    using System.Collections.Generic;

    // Streaming MIME Reader to parse MIME headers
    //

    public interface IMimeParser
    {
        /// <summary>
        /// count is passed by ref, so the parser can report a changed count back to the caller.
        /// </summary>
        bool Parse(byte[] buffer, int offset, ref int count);
    }   

    public interface IMimeParsingContext
    {
        void AddHeader(string name, string value);

        void HeaderCompleted();

        void ParsingError(object source, System.Exception error);

        void ParsingWarning(object source, string message);

        bool CheckBoundary(string boundary, bool trigger);

        void ContentCompleted(bool finalboundary);
    }

    public interface IMimeContext
	{
		System.IO.Stream Content { get;  }

		IEnumerable<IMimeHeader> Headers { get; }

		int NestingLevel { get; }

		bool MoveNext();

		void PrepareDigest(string algorithm, string method);

		byte[] GetDigest(string algorithm, string method);
	}

	public interface IMimeHeader
	{
		string Name { get; }

		string Value { get; }

		string BaseValue { get; }
	}
}
