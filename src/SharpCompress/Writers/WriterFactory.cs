/*
 * Picks the IWriter for an archive type and wraps the general WriterOptions in that writer's own
 * options type. Any archive type other than GZip, Zip or Tar falls through the switch to a
 * NotSupportedException.
 */
using System;
using System.IO;
using SharpCompress.Common;
using SharpCompress.Writers.GZip;
using SharpCompress.Writers.Tar;
using SharpCompress.Writers.Zip;

namespace SharpCompress.Writers
{
    public static class WriterFactory
    {
        public static IWriter Open(Stream stream, ArchiveType archiveType, WriterOptions writerOptions)
        {
            switch (archiveType)
            {
                case ArchiveType.GZip:
                    // A GZip container holds only GZip data, so any other compression type is
                    // rejected before a writer is built.
                    if (writerOptions.CompressionType != CompressionType.GZip)
                    {
                        throw new InvalidFormatException("GZip archives only support GZip compression type.");
                    }
                    return new GZipWriter(stream, new GZipWriterOptions(writerOptions));
                case ArchiveType.Zip:
                    return new ZipWriter(stream, new ZipWriterOptions(writerOptions));
                case ArchiveType.Tar:
                    return new TarWriter(stream, new TarWriterOptions(writerOptions));
            }
            throw new NotSupportedException("Archive Type does not have a Writer: " + archiveType);
        }
    }
}
