/*
 * Checks library helpers in isolation: the archive writers against the framework's own zip, tar
 * and gzip readers, the byte and long conversions, the hover motion stepped through PlayerLoop
 * frames, and the extractor's handling of a file that is not an archive. ReadBack rewinds a
 * written archive and maps each entry name to its text, so the write tests compare names and
 * contents the same way for both formats.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using LinConnector;
using SelneNex.Utils;
using SharpCompress.Common;
using SharpCompress.Writers;
using UnityEngine;
using Xunit;

public class LibraryTests
{
    private static Dictionary<string, string> ReadBack(ArchiveType type, MemoryStream archive)
    {
        // The writer leaves the stream at its end; rewinding lets the reader start from the first
        // entry.
        archive.Position = 0;
        Dictionary<string, string> entries = new Dictionary<string, string>();
        if (type == ArchiveType.Zip)
        {
            foreach (ZipArchiveEntry entry in new ZipArchive(archive).Entries)
                entries[entry.FullName] = new StreamReader(entry.Open()).ReadToEnd();
        }
        else
        {
            // Tar is read only through a gzip decompressor, matching the Tar/GZip case of the
            // theory.
            TarReader reader = new TarReader(new GZipStream(archive, CompressionMode.Decompress));
            for (TarEntry entry; (entry = reader.GetNextEntry()) != null;)
                entries[entry.Name] = new StreamReader(entry.DataStream).ReadToEnd();
        }
        return entries;
    }

    [Theory]
    [InlineData(ArchiveType.Zip, CompressionType.Deflate)]
    [InlineData(ArchiveType.Tar, CompressionType.GZip)]
    public void WritersArchiveAStreamAFileAndAFolder(ArchiveType type, CompressionType compression)
    {
        string folder = JobTests.NewFolder();
        Directory.CreateDirectory(folder + "data/sub");
        File.WriteAllText(folder + "file.txt", "file");
        File.WriteAllText(folder + "data/sub/deep.txt", "deep");
        MemoryStream archive = new MemoryStream();
        using (IWriter writer = WriterFactory.Open(archive, type, compression))
        {
            writer.Write("stream.txt", new MemoryStream(Encoding.UTF8.GetBytes("stream")));
            writer.Write("file.txt", folder + "file.txt");
            // Entries under the folder are named relative to it, so data/sub/deep.txt is expected
            // back as sub/deep.txt.
            writer.WriteAll(folder + "data", "*", SearchOption.AllDirectories);
        }

        Dictionary<string, string> entries = ReadBack(type, archive);
        Assert.Equal(new[] { "file.txt", "stream.txt", "sub/deep.txt" }, entries.Keys.Order());
        Assert.Equal("stream", entries["stream.txt"]);
        Assert.Equal("file", entries["file.txt"]);
        Assert.Equal("deep", entries["sub/deep.txt"]);
    }

    [Fact]
    public void GZipWriterCompressesItsStreamAndRefusesOtherCompression()
    {
        MemoryStream archive = new MemoryStream();
        using (IWriter writer = WriterFactory.Open(archive, ArchiveType.GZip, CompressionType.GZip))
        {
            writer.Write("stream.txt", new MemoryStream(Encoding.UTF8.GetBytes("stream")));
        }
        archive.Position = 0;
        Assert.Equal("stream", new StreamReader(new GZipStream(archive, CompressionMode.Decompress)).ReadToEnd());

        // A GZip archive is expected to accept only GZip compression, with Deflate refused as soon
        // as the writer is opened.
        Assert.Throws<InvalidFormatException>(() => WriterFactory.Open(new MemoryStream(), ArchiveType.GZip, CompressionType.Deflate));
    }

    [Fact]
    public void WritersRefuseAMissingSource()
    {
        using (IWriter writer = WriterFactory.Open(new MemoryStream(), ArchiveType.Zip, CompressionType.Deflate))
        {
            string missing = JobTests.NewFolder() + "missing";
            // Both a single missing file and a missing folder must throw instead of writing an
            // empty entry.
            Assert.Throws<ArgumentException>(() => writer.Write("missing.txt", missing));
            Assert.Throws<ArgumentException>(() => writer.WriteAll(missing));
        }
    }

    [Fact]
    public void ByteConversionsGiveBackWhatTheyWereGiven()
    {
        UChar8 chars = new UChar8();
        ULong32 longs = new ULong32();
        // Each long becomes four chars, so 0x12345678 must come back unchanged, and a two-long
        // array splits into two four-char halves.
        Assert.Equal(0x12345678L, longs.fromArray(chars.fromULong32(0x12345678)));
        char[] both = chars.fromArray(new long[] { 0x89ABCDEF, 7 });
        Assert.Equal(0x89ABCDEFL, longs.fromArray(both[..4]));
        Assert.Equal(7L, longs.fromArray(both[4..]));
        // The four-byte buffer passed to fromArray7 must not change the value read back by
        // fromArray7.
        Assert.Equal(0xFEDCBA98L, longs.fromArray7(chars.fromArray7(new long[] { 0xFEDCBA98 }, new byte[4])));

        // fromArray1 is expected to put four chars from the decoder's count before the data;
        // reading back gives 0x12345678 from bytes 78 56 34 12, lowest byte first.
        char[] prefixed = chars.fromArray1(new byte[] { 0x78, 0x56, 0x34, 0x12 });
        long count = LinConnector.Decoder.GetInstance().GetPCount();
        Assert.Equal(chars.fromULong32(count), prefixed[..4]);
        Assert.Equal(0x12345678L, longs.fromArray1(prefixed));
    }

    [Fact]
    public void HoverTurnsAtItsBounds()
    {
        PlayerLoop.Clear();
        KiringkuHover hover = new GameObject("Logo").AddComponent<KiringkuHover>();
        // Speed and bounds are set on the fields before any frame runs, so every frame below uses
        // these values.
        hover._speed = 1;
        hover._highest = 3;
        hover._lowest = -3;

        PlayerLoop.Play(3);
        Assert.Equal(-1, hover._direction);
        Assert.Equal(6, hover.transform.position.y);

        PlayerLoop.Play(6);
        Assert.Equal(1, hover._direction);
        Assert.Equal(3, hover.transform.position.y);
    }

    [Fact]
    public void ExtractorReportsADamagedArchiveDone()
    {
        string folder = JobTests.NewFolder();
        // A text file under a .zip name serves as a damaged archive; completion must still be
        // reported within about five seconds of polling (100 waits of 50 ms).
        File.WriteAllText(folder + "broken.zip", "not a zip");
        AsyncExtractor extractor = new AsyncExtractor();
        extractor.SetPaths(folder + "broken.zip", folder);
        extractor.StartExtract();
        for (int wait = 0; wait < 100 && !extractor.GetExtractCompletionsStatus(); wait++) System.Threading.Thread.Sleep(50);
        Assert.True(extractor.GetExtractCompletionsStatus());
    }
}
