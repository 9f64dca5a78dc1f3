/*
 * Writer settings built around a compression type, with an implicit conversion that lets a bare
 * CompressionType such as CompressionType.GZip stand in for the options.
 */
using SharpCompress.Common;

namespace SharpCompress.Writers
{
    public class WriterOptions : OptionsBase
    {
        public WriterOptions(CompressionType compressionType)
        {
            CompressionType = compressionType;
        }

        public CompressionType CompressionType { get; set; }

        public static implicit operator WriterOptions(CompressionType compressionType)
        {
            return new WriterOptions(compressionType);
        }
    }
}
