// Replacement for the rest of SharpCompress that src/SharpCompress calls: the common types.
using System;

namespace SharpCompress.Common
{
    public enum ArchiveType
    {
        Zip,
        Tar,
        GZip
    }

    public enum CompressionType
    {
        None,
        GZip,
        Deflate
    }

    public class InvalidFormatException : Exception
    {
        public InvalidFormatException(string message) : base(message)
        {
        }
    }

    public class OptionsBase
    {
    }
}
