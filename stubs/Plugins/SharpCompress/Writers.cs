// Replacement for the rest of SharpCompress that src/SharpCompress calls: the writers, handing on to the
// framework (System.IO.Compression for zip and gzip, System.Formats.Tar for tar). Disposing a writer
// finishes its archive and leaves the stream open.
using System;
using System.IO;
using System.IO.Compression;
using SharpCompress.Common;

namespace SharpCompress.Writers
{
    public interface IWriter : IDisposable
    {
        void Write(string entryPath, Stream source, DateTime? modificationTime);
    }
}

namespace SharpCompress.Writers.Zip
{
    public class ZipWriterOptions : WriterOptions
    {
        public ZipWriterOptions(WriterOptions options) : base(options.CompressionType)
        {
        }
    }

    public class ZipWriter : IWriter
    {
        private readonly ZipArchive _archive;
        private readonly CompressionLevel _level;

        public ZipWriter(Stream destination, ZipWriterOptions options)
        {
            _archive = new ZipArchive(destination, ZipArchiveMode.Create, true);
            _level = options.CompressionType == CompressionType.None ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
        }

        public void Write(string entryPath, Stream source, DateTime? modificationTime)
        {
            ZipArchiveEntry entry = _archive.CreateEntry(entryPath.Replace('\\', '/').TrimStart('/'), _level);
            entry.LastWriteTime = modificationTime ?? DateTime.Now;
            using (Stream target = entry.Open())
            {
                source.CopyTo(target);
            }
        }

        public void Dispose()
        {
            _archive.Dispose();
        }
    }
}

namespace SharpCompress.Writers.GZip
{
    public class GZipWriterOptions : WriterOptions
    {
        public GZipWriterOptions(WriterOptions options) : base(options.CompressionType)
        {
        }
    }

    // A gzip file holds one stream: what is written goes into it.
    public class GZipWriter : IWriter
    {
        private readonly GZipStream _stream;

        public GZipWriter(Stream destination, GZipWriterOptions options)
        {
            _stream = new GZipStream(destination, CompressionLevel.Optimal, true);
        }

        /// <summary>
        /// Here the entry path and modification time are ignored, while SharpCompress's GZipWriter
        /// stores them in the gzip header as file name and time; a second Write also goes on into
        /// the same stream here instead of being refused.
        /// </summary>
        public void Write(string entryPath, Stream source, DateTime? modificationTime)
        {
            source.CopyTo(_stream);
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}

namespace SharpCompress.Writers.Tar
{
    public class TarWriterOptions : WriterOptions
    {
        public TarWriterOptions(WriterOptions options) : base(options.CompressionType)
        {
        }
    }

    // A tar archive, gzip-compressed when the options ask for GZip.
    public class TarWriter : IWriter
    {
        private readonly Stream _compressed;
        private readonly System.Formats.Tar.TarWriter _writer;

        public TarWriter(Stream destination, TarWriterOptions options)
        {
            // Any compression other than GZip, Deflate included, leaves the tar uncompressed in
            // this stub; SharpCompress's TarWriter throws on compression types it does not
            // support.
            if (options.CompressionType == CompressionType.GZip)
            {
                _compressed = new GZipStream(destination, CompressionLevel.Optimal, true);
            }
            _writer = new System.Formats.Tar.TarWriter(_compressed ?? destination, true);
        }

        public void Write(string entryPath, Stream source, DateTime? modificationTime)
        {
            System.Formats.Tar.PaxTarEntry entry = new System.Formats.Tar.PaxTarEntry(System.Formats.Tar.TarEntryType.RegularFile, entryPath.Replace('\\', '/').TrimStart('/'));
            entry.ModificationTime = modificationTime ?? DateTime.Now;
            entry.DataStream = source;
            _writer.WriteEntry(entry);
        }

        public void Dispose()
        {
            _writer.Dispose();
            _compressed?.Dispose();
        }
    }
}
