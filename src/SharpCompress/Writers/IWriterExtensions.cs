/*
 * Convenience overloads that turn a stream, a file, a path or a whole directory into entries on an
 * IWriter. Each ends in the writer's three-argument Write(entryPath, stream, time).
 */
using System;
using System.IO;

namespace SharpCompress.Writers
{
    public static class IWriterExtensions
    {
        public static void Write(this IWriter writer, string entryPath, Stream source)
        {
            // No modification time is passed for a raw stream.
            writer.Write(entryPath, source, null);
        }
        public static void Write(this IWriter writer, string entryPath, FileInfo source)
        {
            if (!source.Exists)
            {
                throw new ArgumentException("Source does not exist: " + source.FullName);
            }

            using (var stream = source.OpenRead())
            {
                // The file's last write time becomes the entry's time, and the stream is closed
                // once the writer returns.
                writer.Write(entryPath, stream, source.LastWriteTime);
            }
        }

        public static void Write(this IWriter writer, string entryPath, String source)
        {
            Write(writer, entryPath, new FileInfo(source));
        }

        public static void WriteAll(this IWriter writer, string directory, string searchPattern = "*", SearchOption option = SearchOption.TopDirectoryOnly)
        {
            if (!Directory.Exists(directory))
            {
                throw new ArgumentException("Directory does not exist: " + directory);
            }
            foreach (var file in Directory.EnumerateFiles(directory, searchPattern, option))
            {
                // Entry names strip the directory prefix, so directory "logs" and file
                // "logs/a.txt" give the entry "/a.txt".
                writer.Write(file.Substring(directory.Length), file);
            }
        }
    }
}
