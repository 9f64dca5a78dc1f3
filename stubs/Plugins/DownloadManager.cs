// Replacement for the outside DownloadManager plug-in: downloads one file over HTTP in the background,
// with only the members that QueueDownloader calls.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using UnityEngine;

namespace syvanex.Utils
{
    public enum DownloadMode
    {
        Resumable
    }
}

public class DownloadManager
{
    private static readonly HttpClient _client = new HttpClient();
    private volatile int _progress;
    private volatile bool _completed;
    private volatile bool _cancelled;

    public int GetCurrentProgress()
    {
        return _progress;
    }

    // A download that stopped before its end counts as cancelled.
    public bool GetCancellationStatus()
    {
        return _cancelled;
    }

    public bool GetDownloadCompletionsStatus()
    {
        return _completed;
    }

    // Saves the URL into the folder under the URL's file name, or under fileName when one is given.
    public void DownloadFileAsync(string url, string folder, syvanex.Utils.DownloadMode mode, string fileName, bool runInBackground)
    {
        string path = Path.Combine(folder, fileName == "" ? Path.GetFileName(new Uri(url).LocalPath) : fileName);
        if (runInBackground) Task.Run(() => Download(url, path, mode));
        else Download(url, path, mode);
    }

    // Resumable continues a partial file: a 206 answer appends to it, a 200 answer rewrites it.
    private void Download(string url, string path, syvanex.Utils.DownloadMode mode)
    {
        try
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            long existing = mode == syvanex.Utils.DownloadMode.Resumable && File.Exists(path) ? new FileInfo(path).Length : 0;
            if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
            using (HttpResponseMessage response = _client.Send(request, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                bool append = response.StatusCode == HttpStatusCode.PartialContent;
                long done = append ? existing : 0;
                long total = done + (response.Content.Headers.ContentLength ?? 0);
                using (Stream source = response.Content.ReadAsStream())
                using (FileStream target = new FileStream(path, append ? FileMode.Append : FileMode.Create))
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        target.Write(buffer, 0, read);
                        done += read;
                        if (total > 0) _progress = (int)(done * 100 / total);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Download failed: " + url + ": " + ex.Message);
            _cancelled = true;
        }
        _completed = true;
    }
}
