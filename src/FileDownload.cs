/*
 * Holds one downloadable file's URL, expected hash, version name and local folder, and derives its
 * local path from them. The three constructors parse different inputs: a bare URL whose file name
 * is "base_hash.ext", a comma-separated server line, or a URL and hash given separately.
 * VerifyHash compares the stored hash with a SHA-256 of the file on disk. For the underscore form,
 * a "base_DONE.ext" marker file decides whether the file counts as installed.
 */
using System;
using System.IO;
using SelneNex.Utils;
using System.Security.Cryptography;

/// <summary>
/// FileDownload. Utility wrapper to hold data for a single downloadable file.
/// </summary>
[System.CLSCompliant(false)]
public class FileDownload
{
    private string _filename;
    private string _serverHash;
    private string _downloadUrl;
    private string _versionName;
    private string _downloadFolder;
    private string _extractedPath;
    private DownloadType _dtype;
    private bool _fileInstalled;
    private string _baseName;
    private string _extension;

    /// <summary>
    /// Splits a file name such as "pack_ab12.zip" into base "pack", hash "ab12" and extension
    /// ".zip". Without an underscore these fields stay null. The folder defaults to "install", and
    /// the installed check runs at once against it.
    /// </summary>
    public FileDownload(string result, DownloadType dtype)
    {
        _dtype = dtype;
        _downloadUrl = result;
        _filename = Path.GetFileName(_downloadUrl);
        _downloadFolder = "install";

        // Only the first two parts are used: "a_b_c.zip" gives base "a", hash "b" and an empty
        // extension, because "b" has no dot.
        string[] underscore = _filename.Split("_".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
        if (underscore.Length > 1 && underscore[1] != null && underscore[1] != "")
        {
            _serverHash = Path.GetFileNameWithoutExtension(underscore[1]);
            _baseName = underscore[0];
            _extension = Path.GetExtension(underscore[1]);
        }

        CheckIfFileInstalled();
    }

    /// <summary>
    /// Expects "url,hash[,version]"; fewer than two non-empty comma fields makes results[1] throw.
    /// Base name and extension stay null, and no installed check is made.
    /// </summary>
    public FileDownload(string serverresult)
    {
        _dtype = DownloadType.None;
        string[] results = serverresult.Split(",".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
        _downloadUrl = results[0];
        _serverHash = results[1];
        _filename = Path.GetFileName(_downloadUrl);
        _downloadFolder = "updates";

        if (results.Length > 2 && !string.IsNullOrEmpty(results[2]))
        {
            _versionName = results[2];
        }
        else
        {
            // Without a version field, the version is the URL's file name without its extension,
            // so a file "conn_1.3.zip" gives "conn_1.3".
            _versionName = Path.GetFileNameWithoutExtension(_downloadUrl);
        }
        
    }

    /// <summary>
    /// Same defaults as the server-line constructor, with URL and hash passed separately.
    /// </summary>
    public FileDownload(string url, string hash)
    {
        _dtype = DownloadType.None;
        _downloadUrl = url;
        _serverHash = hash;
        _filename = Path.GetFileName(_downloadUrl);
        _versionName = Path.GetFileNameWithoutExtension(_downloadUrl);
        _downloadFolder = "updates";
    }

    /// <summary>
    /// Changes the folder used by GetFileWithPath, GetFileHash and DeleteExistingFile; the
    /// installed flag is not recomputed.
    /// </summary>
    public void SetFolder(string foldername)
    {
        _downloadFolder = foldername;
    }

    public string GetDownloadURL()
    {
        return _downloadUrl;
    }

    public string GetFilename()
    {
        return _filename;
    }

    public string GetServerHash()
    {
        return _serverHash;
    }

    public string GetVersionName()
    {
        return _versionName;
    }

    public bool IsFileInstalled()
    {
        return _fileInstalled;
    }

    public string GetExtractedPath()
    {
        return _extractedPath;
    }

    public void SetExtractedPath(string value)
    {
        _extractedPath = value;
    }

    public string GetBaseName()
    {
        return _baseName;
    }

    public string GetExtension()
    {
        return _extension;
    }

    public string GetFileWithPath()
    {
        // Same folder-plus-name path that GetFileHash reads and DeleteExistingFile removes.
        return FilePathUtil.GetLocalFolder(_downloadFolder) + _filename;
    }

    //Check if the file hashes are the same..
    public bool VerifyHash()
    {
        // Case is ignored, so the upper-case hex from GetFileHash matches a lower-case server
        // hash.
        if(_serverHash.Equals(GetFileHash(), StringComparison.CurrentCultureIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public string GetFileHash()
    {
        //If the file is invalid, return some error string
        string _asset_path_local_folder = FilePathUtil.GetLocalFolder(_downloadFolder);
        try
        {
            using (FileStream fstream = File.OpenRead(_asset_path_local_folder + _filename))
            {
                // BitConverter yields pairs such as "AB-CD"; removing the dashes leaves 64
                // upper-case hex characters for a SHA-256.
                return System.BitConverter.ToString(new SHA256Managed().ComputeHash(fstream)).Replace("-", string.Empty);
            }
        }
        catch (Exception)
        {
            // On any read failure the path is returned in place of a hash, so a missing or locked
            // file shows up as a mismatch in VerifyHash rather than an exception.
            return _asset_path_local_folder + _filename;
        }
    }

    public void DeleteExistingFile()
    {
        string _asset_path_local_folder = FilePathUtil.GetLocalFolder(_downloadFolder);
        if (File.Exists(_asset_path_local_folder + _filename))
        {
            File.Delete(_asset_path_local_folder + _filename);
        }
    }

    private void CheckIfFileInstalled()
    {
        string _asset_path_local_folder = FilePathUtil.GetLocalFolder(_downloadFolder);
        
        string[] underscore = _filename.Split("_".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
        if (underscore.Length > 1 && underscore[1] != null && underscore[1] != "")
        {
            _baseName = underscore[0];
            _extension = Path.GetExtension(underscore[1]);
        }

        // Looks for the marker "base_DONE.ext" in the folder, so "pack_ab12.zip" checks for
        // "pack_DONE.zip", with a "/" placed between folder and name.
        if (File.Exists(_asset_path_local_folder + "/" + _baseName + "_DONE" + _extension))
        {
            _fileInstalled = true;
        }
        else
        {
            _fileInstalled = false;
        }
    }
}
