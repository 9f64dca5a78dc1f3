/*
 * Keeps three version strings, each in its own local file named vhd1, vhd2 or vhd3. The first Get
 * call runs LoadVersionFiles, which creates any missing file with the text "New" and reads the
 * values into fields. Later Get calls return the cached fields. The Set methods overwrite the
 * files directly.
 */
using System;
using System.IO;
using UnityEngine;
using SelneNex.Utils;

[CLSCompliant(false)]
public class VersionManager : MonoBehaviour
{
    //Singleton instance of VersionManager
    private static VersionManager _instance;
    /// <summary>
    /// Empty until LoadVersionFiles runs.
    /// </summary>
    private string _updateVersion = "";
    private string _connVersion = "";
    private string _clientVersion = "";

    private bool _versionChecked;

    //Singleton Accessor
    public static VersionManager GetInstance()
    {
        if (_instance == null)
        {
            _instance = new VersionManager();
        }

        return _instance;
    }

    private void Awake()
    {
        UnityThread.initUnityThread(false);
    }

    public string GetUpdateVersion()
    {
        // Once loaded, the values come from the fields, not the disk.
        if (_versionChecked) return _updateVersion;
        else LoadVersionFiles();

        return _updateVersion;
    }

    public string GetConnVersion()
    {
        if (_versionChecked) return _connVersion;
        else LoadVersionFiles();

        return _connVersion;
    }

    public string GetClientVersion()
    {
        if (_versionChecked) return _clientVersion;
        else LoadVersionFiles();

        return _clientVersion;
    }

    public void SetUpdateVersion(string value)
    {
        // File.CreateText truncates, so the file then holds only this value on its first line.
        SetVersionFile(FilePathUtil.GetLocalFile("vhd1"), value);
    }

    public void SetConnVersion(string value)
    {
        SetVersionFile(FilePathUtil.GetLocalFile("vhd2"), value);
    }

    public void SetClientVersion(string value)
    {
        SetVersionFile(FilePathUtil.GetLocalFile("vhd3"), value);
    }

    private void CreateVersionFile(string path)
    {
        // Create a new file
        using (StreamWriter fileOut = File.CreateText(path))
        {
            // A fresh file reads back as "New" through ReadVersionFile.
            fileOut.WriteLine("New");
        }
    }

    private string ReadVersionFile(string path)
    {
        // Open the file to read from.
        using (StreamReader fileIn = File.OpenText(path))
        {
            // Only the first line is used, with surrounding whitespace removed.
            return fileIn.ReadLine().Trim();
        }
    }

    private string ReadVersionFile(string path,string filename)
    {
        // Open the file to read from.
        using (StreamReader fileIn = File.OpenText(path))
        {
            //split read value assuming file name
            string[] readArray = fileIn.ReadLine().Trim().Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            //only return when filename matches
            if (readArray[0].Equals(filename, StringComparison.OrdinalIgnoreCase)) return readArray[1];
        }
        return "";
    }

    private void SetVersionFile(string path, string value)
    {
        using (StreamWriter fileOut = File.CreateText(path))
        {
            fileOut.WriteLine(value);
        }
    }

    private void LoadVersionFiles()
    {
        string updatePath = FilePathUtil.GetLocalFile("vhd1");
        string connPath = FilePathUtil.GetLocalFile("vhd2");
        string clientPath = FilePathUtil.GetLocalFile("vhd3");

        //Ensure Version Files Exist. Set their version to defaults if they don't exist.
        if (!File.Exists(updatePath))
        {
            // Creating the files first ensures the reads below find a file to open.
            CreateVersionFile(updatePath);
        }
        if (!File.Exists(connPath))
        {
            CreateVersionFile(connPath);
        }
        if (!File.Exists(clientPath))
        {
            CreateVersionFile(clientPath);
        }
        _updateVersion  = ReadVersionFile(updatePath);
        _connVersion    = ReadVersionFile(connPath);
        // The client version is a fixed value here, and vhd3 is only created, not read.
        _clientVersion  = "NEW";

        // Set last, so later Get calls skip reloading.
        _versionChecked = true;
    }

    //force reload version for debugging or updating purpose
    private void ReloadVersion()
    {
        // Clearing the flag makes the next Get call reread the files.
        _versionChecked = false;
    }
}
