/*
 * Runs a client install as a state machine that Update advances once per frame. It posts the
 * current client version to a remote endpoint and gets back either a version match or a list of
 * install files. For each file not yet installed, it downloads through the sibling
 * QueueDownloader, extracts through the sibling QueueExtractor, and writes a _DONE marker next to
 * the file. When the queue is exhausted it stores a new client version and fires OnVersionMatch.
 * Each Begin or Finished status is a handoff: Update moves to the matching in-progress status
 * before calling the work method, so that method runs only once.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;

[CLSCompliant(false)]
public class ClientManager : MonoBehaviour 
{
    private QueueDownloader        _queueDownloader;
    private QueueExtractor         _queueExtractor;
    private FileDownload[]         _fileQueue;
    private ClientStatus           _status;

    /// <summary>
    /// Starts at -1 because CheckNextDownload increments before reading, so the first file checked
    /// is index 0.
    /// </summary>
    private int                    _filePosition = -1;
    private string                 _currentExtractedPath;

    private static ClientManager   _instance;

    [Header("Events")]
    public  UnityEvent             OnApiConnectFail;
    public  UnityEvent             OnVersionMatch;

    public string _apiUpdateUrl    = "https://update.launcher.example/v5/checkversion.php";


    public static ClientManager GetInstance()
    {
        if (_instance == null)
        {
            _instance = new ClientManager();
        }

        return _instance;
    }

    public void BeginClientInstaller()
    {
        // Starts the queue over and sets the state; the version check begins on the next Update.
        _fileQueue = null;
        _filePosition = -1;
        SetStatus(ClientStatus.BeginCheckVersion);
    }


    /// <summary>
    /// Every transition is also shown in UI detail slot 0. Slot 1 holds step progress, slot 2 the
    /// phase, and slot 3 the current file name.
    /// </summary>
    public void SetStatus(ClientStatus value)
    {
        _status = value;

        UIManager.SetDetail("Status: " + _status, 0);
    }

    private void Start()
    {
        // The instance is registered here, so GetInstance returns this component only after Start
        // has run.
        _instance = this;

        _queueDownloader = gameObject.GetComponent(typeof(QueueDownloader)) as QueueDownloader;
        _queueDownloader.SetDownloadFolder("install");
        // The downloader is set up with the install folder and hash verification before any file
        // is queued.
        _queueDownloader.SetVerifyHash(true);
        _queueDownloader.ResetQueue();

        _queueExtractor = gameObject.GetComponent(typeof(QueueExtractor)) as QueueExtractor;
        _queueExtractor.ResetQueue();

        _queueDownloader.clearUnfinishedFiles();

        // WaitingToBegin does nothing in Update, so no work starts until BeginClientInstaller is
        // called.
        SetStatus(ClientStatus.WaitingToBegin);
    }
    void Update()
    {
        switch (_status)
        {
            case ClientStatus.BeginCheckVersion:
                SetStatus(ClientStatus.CheckingVersion);
                CheckVersionRemote();
                break;
            case ClientStatus.BeginCheckNextFile:
                SetStatus(ClientStatus.CheckingNextFile);
                CheckNextDownload();
                break;
            // Waits across frames until the downloader reports its single queued file is done.
            case ClientStatus.DownloadStarted:

                // see if our currently downloading file has finished downloading yet
                if (_queueDownloader.IsQueueFinished())
                {
                    SetStatus(ClientStatus.DownloadFinished);
                }
                break;
            case ClientStatus.DownloadFinished:
                SetStatus(ClientStatus.ExtractingStarted);
                ExtractCurrentFile();
                break;
            case ClientStatus.ExtractingStarted:
                // see if our currently extracted file has finished yet

                if (_queueExtractor.IsQueueFinished())
                {
                    SetStatus(ClientStatus.ExtractingFinished);
                }
                break;
            case ClientStatus.ExtractingFinished:
                SetStatus(ClientStatus.CleaningFiles);
                ProcessExtractedFile();
                break;
            case ClientStatus.FileFinished:
                SetStatus(ClientStatus.BeginCheckNextFile);
                break;
            case ClientStatus.QueueFinished:
                SetStatus(ClientStatus.UpdatingVersion);
                UpdateVersion();
                break;

            case ClientStatus.VersionMatch:
                SetStatus(ClientStatus.Finished);
                // Finished is idle in Update, so OnVersionMatch fires once per run.
                OnVersionMatch.Invoke();
                break;
            case ClientStatus.CheckingVersion:        break;
            case ClientStatus.Finished:               break;
            // Error is idle as well, and only another BeginClientInstaller call leaves it.
            case ClientStatus.Error:                  break;
            case ClientStatus.WaitingToBegin:         break;
            case ClientStatus.CleaningFiles:          break;
            case ClientStatus.UpdatingVersion:        break;
            case ClientStatus.CheckingNextFile:       break;
            default: break;
        }
    }

    private void CheckVersionRemote()
    {
        UIManager.SetDetail("Checking for install files...", 2);

        WWWForm form = new WWWForm();

        form.AddField("vtype", "client");
        form.AddField("version", VersionManager.GetInstance().GetClientVersion());

        StartCoroutine(GetInstallQueue(form));
    }

    /// <summary>
    /// Skips forward, by recursion, past files that report themselves installed. It stops at the
    /// first uninstalled file or at Length, and the bound check comes before the array is read.
    /// </summary>
    private void                   IncrementTillUnfinished()
    {
        if (_filePosition >= _fileQueue.Length)
        {
            return;
        }

        if (_fileQueue[_filePosition].IsFileInstalled())
        {
            _filePosition++;

            IncrementTillUnfinished();
        }
    }

    private void CheckNextDownload()
    {
        UIManager.SetDetail("Starting Next Download", 2);

        // Only increment file position in this step
        _filePosition++;
        // For example, with three files where the first two are installed, the position goes from
        // -1 to 0, then to 2. Progress then shows "2/3".
        IncrementTillUnfinished();
        UIManager.SetDetail("Step Progress " + _filePosition + "/" + _fileQueue.Length, 1);

        // If every remaining file was installed, the position equals Length and the queue is
        // treated as finished.
        if (_filePosition >= _fileQueue.Length)
        {
            SetStatus(ClientStatus.QueueFinished);
            return;
        }
        UIManager.SetDetail("Downloading...", 2);
        UIManager.SetDetail("Current File: " + _fileQueue[_filePosition].GetBaseName() + _fileQueue[_filePosition].GetExtension(), 3);

        // Resetting first keeps only the current file in the downloader's queue, so
        // IsQueueFinished tracks just that file.
        _queueDownloader.ResetQueue();
        _queueDownloader.AddLinkToDownload(_fileQueue[_filePosition]);

        SetStatus(ClientStatus.DownloadStarted);
    }

    private void ExtractCurrentFile()
    {
        UIManager.SetDetail("Extracting...", 2);

        // The first path the downloader reports is taken as the local path of the file just
        // downloaded.
        _fileQueue[_filePosition].SetExtractedPath(_queueDownloader.GetExtractedPaths()[0]);

        _queueExtractor.ResetQueue();
        _queueExtractor.AddPathToExtract(_fileQueue[_filePosition].GetExtractedPath());

        Debug.Log("Extracting " + _fileQueue[_filePosition].GetExtractedPath());
    }

    private void ProcessExtractedFile()
    {
        UIManager.SetDetail("Cleaning...", 2);

        // mark the file as done
        using (StreamWriter sw = File.CreateText(Path.Combine(Path.GetDirectoryName(_fileQueue[_filePosition].GetExtractedPath()), _fileQueue[_filePosition].GetBaseName() + "_DONE" + _fileQueue[_filePosition].GetExtension())))
        {
            sw.WriteLine("DONE");
        }

        // Once its contents are extracted and the marker is written, the downloaded file itself is
        // removed.
        File.Delete(_fileQueue[_filePosition].GetExtractedPath());

        SetStatus(ClientStatus.FileFinished);
    }

    private void DeleteFailedHashFile()
    {
        File.Delete(_fileQueue[_filePosition].GetExtractedPath());
    }

    private void UpdateVersion()
    {
        // Stores "1" as the client version, then reports a match so the run ends through the
        // VersionMatch path.
        VersionManager.GetInstance().SetClientVersion("1");

        SetStatus(ClientStatus.VersionMatch);
    }




    private System.Collections.IEnumerator GetInstallQueue(WWWForm form)
    {
        using UnityWebRequest www = UnityWebRequest.Post(_apiUpdateUrl, form);
        yield return www.SendWebRequest();

        if (www.isNetworkError || www.isHttpError)
        {
            OnApiConnectFail.Invoke();
            UIManager.GetInstance().SetNoticeText(www.error);
            UIManager.GetInstance().ShowError();
            SetStatus(ClientStatus.Error);
        }
        else
        {
            // Splitting on newlines with empty entries removed means a trailing newline adds no
            // row.
            string[] rows = www.downloadHandler.text.Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            if (rows == null || rows.Length == 0)
            {
                OnApiConnectFail.Invoke();
                UIManager.GetInstance().SetNoticeText("An error occurred trying to check for updates.");
                UIManager.GetInstance().ShowError();
                SetStatus(ClientStatus.Error);
                yield break;
            }

            // The first row decides the outcome. "OK, Version Match" ends the run, "FAIL," means
            // the following rows are files to install, and anything else is an error. Both
            // comparisons ignore case.
            if (rows[0].Equals("OK, Version Match", StringComparison.InvariantCultureIgnoreCase))
            {
                SetStatus(ClientStatus.VersionMatch);
                yield break;
            }
            else if (! rows[0].Equals("FAIL,", StringComparison.InvariantCultureIgnoreCase))
            {
                OnApiConnectFail.Invoke();
                UIManager.GetInstance().SetNoticeText("An Unknown Error has occurred in checking for updates.");
                UIManager.GetInstance().ShowError();
                SetStatus(ClientStatus.Error);
                yield break;
            }
            else
            {
                if (_fileQueue == null)
                {
                    // The first row is the status line, so the array has one slot fewer than there
                    // are rows.
                    _fileQueue = new FileDownload[rows.Length-1];
                }

                for (int i = 1; i < rows.Length; i++)
                {
                    // Each file row has its trailing commas trimmed. For example, the body
                    // "FAIL,\nA,\nB," yields two entries, "A" and "B".
                    _fileQueue[i-1] = new FileDownload(rows[i].TrimEnd(','), DownloadType.ClientInstall);
                    _fileQueue[i-1].SetFolder("install");
                }
            }

            // set the next status to start iterating through the files.
            SetStatus(ClientStatus.BeginCheckNextFile);
        }
    }
}
