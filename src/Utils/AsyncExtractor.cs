/*
 * Extracts one zip archive on a thread-pool task while the caller polls it. SetPaths must come
 * before StartExtract. GetProgress and GetExtractCompletionsStatus read volatile fields that the
 * background task writes. CancelAsync sets a flag that is checked before each entry, so extraction
 * stops between entries and still ends as finished.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using UnityEngine;

namespace SelneNex.Utils
{
    /// <summary>
    /// AsyncExtractor. Extracts one zip archive into a folder in the background.
    /// </summary>
    public class AsyncExtractor
    {
        private string _archivePath;
        private string _targetFolder;
        private volatile float _progress;
        private volatile bool _finished;
        private volatile bool _cancelled;

        public void SetPaths(string archivePath, string targetFolder)
        {
            _archivePath = archivePath;
            _targetFolder = targetFolder;
        }

        public void StartExtract()
        {
            Task.Run(Extract);
        }

        public float GetProgress()
        {
            return _progress;
        }

        public bool GetExtractCompletionsStatus()
        {
            return _finished;
        }

        //Stops between entries
        public void CancelAsync()
        {
            _cancelled = true;
        }

        private void Extract()
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(_archivePath))
                {
                    int done = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (_cancelled) break;
                        string path = Path.Combine(_targetFolder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // An entry with an empty Name is a folder, and the line above has already
                        // made it; a file entry overwrites any file already at its path.
                        if (entry.Name != "") entry.ExtractToFile(path, true);
                        // This counts entries, not bytes: with 4 entries, the second one done
                        // gives 100 * 2 / 4 = 50.
                        _progress = 100f * ++done / archive.Entries.Count;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Failed to extract " + _archivePath + ": " + ex.Message);
            }
            // This is set after a cancel, an error or success alike, so a caller polling
            // GetExtractCompletionsStatus stops waiting in every case; an error shows only in the
            // log.
            _finished = true;
        }
    }
}
