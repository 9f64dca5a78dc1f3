/*
 * Repair actions that reset a stored version to "New" through VersionManager and then exit through
 * UIManager. SetClientVersion also deletes the contents of the "install" folder before exiting.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using System;
using SelneNex.Utils;

/// <summary>
/// RepairUtil. Client Launcher Utility Functions.
/// </summary>
[System.CLSCompliant(false)]
public class RepairUtil : MonoBehaviour
{
    public void ResetPatchVersion()
    {
        VersionManager.GetInstance().SetUpdateVersion("New");
        ExitConnector();
    }

    public void SetClientVersion()
    {
        VersionManager.GetInstance().SetUpdateVersion("New");
        ClearInstallFolder();
        ExitConnector();
    }

    public void ResetConnector()
    {
        VersionManager.GetInstance().SetConnVersion("New");
        ExitConnector();
    }

    private void ClearInstallFolder()
    {
        // Deletes only files directly inside "install"; subfolders and their contents remain.
        string[] download_files = Directory.GetFiles(FilePathUtil.GetLocalFolder("install"));
        foreach(var file in download_files)
        {
            FileInfo file_info = new FileInfo(file);
            file_info.Delete();
        }
    }

    private void ExitConnector()
    {
        UIManager.GetInstance().ExitApplication();
    }
}
