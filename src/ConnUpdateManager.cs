/*
 * Runs the connector's update cycle on a Unity object. On Start it looks for a local update
 * archive: if one is present it launches an external self-updater, and if not it posts the current
 * connector version to the update endpoint. When the reply's first line is "FAIL,", each later
 * line is wrapped as a FileDownload and queued on the QueueDownloader attached to the same
 * GameObject. Update then polls that downloader each frame. Once the queue drains, it writes the
 * newest version through VersionManager, raises OnUpdateFinish and repeats the self-update check.
 */
using SelneNex.Utils;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

/// <summary>
/// ConnUpdateManager. Handles the update process for updating the Connector. Handles checking versions, downloading updates, writing version to config.
/// </summary>
[System.CLSCompliant(false)]
public class ConnUpdateManager : MonoBehaviour
{
    /// <summary>
    /// Assigned to this component in Start, so GetInstance returns the scene object from then on.
    /// </summary>
    private static ConnUpdateManager _instance;
    /// <summary>
    /// Version name of the last file line in the server reply, written to VersionManager when the
    /// download queue drains.
    /// </summary>
    public string _latestVersion;

    /// <summary>
    /// OnUpdateQueue fires before the queue is handed to the downloader, OnUpdateFinish after the
    /// new version is written, and OnSelfUpdateStart before the updater process is opened.
    /// </summary>
    [Header("Events")]
    public UnityEvent OnVersionMatch;
    public UnityEvent OnUpdateQueue;
    public UnityEvent OnUpdateFinish;
    public UnityEvent OnApiConnectFail;
    public UnityEvent OnSelfUpdateStart;

    private QueueDownloader _queueDownloader;
    private ProcessController _processController;

    private FileDownload[] _updateQueue;
    /// <summary>
    /// Set only after a queue has been handed over, so the downloader's idle state is not read as a
    /// finished update before any download was requested.
    /// </summary>
    private bool _isDownloadStarted = false;
    /// <summary>
    /// Keeps the completion block in Update to a single run. A version match also sets it, so that
    /// block never runs in that case.
    /// </summary>
    private bool _isUpdateFinished = false;

    public string _apiUpdateUrl = "https://update.example/v5/checkversion.php";
    public string _updateFile = "connupdate.zip";
    public string _selfUpdateExe = "UpdateConn.exe";
    public string _selfUpdateBat = "UpdateConn.bat";

    public static ConnUpdateManager GetInstance()
    {
        if (_instance == null)
        {
            _instance = new ConnUpdateManager();
        }
        return _instance;
    }

    void Start()
    {
        _instance = this;
        // A QueueDownloader must sit on the same GameObject, otherwise the next line throws. Its
        // folder is set here before any queue is added.
        _queueDownloader = gameObject.GetComponent(typeof(QueueDownloader)) as QueueDownloader;
        _queueDownloader.SetDownloadFolder("");
        _processController = new ProcessController();

        //First do self update
        DoSelfUpdate();

    }

    void Update()
    {
        // Fires once, only when a queue was started and the downloader reports an empty queue and
        // no file in progress.
        if (!_isUpdateFinished && _isDownloadStarted && _queueDownloader.IsQueueFinished())
        {
            _isUpdateFinished = true;
            VersionManager.GetInstance().SetConnVersion(_latestVersion);
            OnUpdateFinish.Invoke();
            // Re-running the archive check means a just-downloaded update archive starts the
            // self-updater; without it, a new version check is posted instead.
            DoSelfUpdate();
            
        }
    }

    //Check if the update file exists, if so then run the self updater.
    public void DoSelfUpdate()
    {
        // Whether the update archive exists in the local folder decides between self-update and a
        // server check.
        if (System.IO.File.Exists(FilePathUtil.GetLocalFile(_updateFile)))
        {
            OnSelfUpdateStart.Invoke();
            //Check if exe exists, if it does run that
            if(System.IO.File.Exists(FilePathUtil.GetLocalFolder() + _selfUpdateExe))
            {
                // The executable updater is preferred. The batch file is used whenever the
                // executable is absent, without its own existence check.
                _processController.OpenProcess(FilePathUtil.GetLocalFolder() + _selfUpdateExe);
            }
            else
            {
                _processController.OpenBatchProcess(FilePathUtil.GetLocalFolder() + _selfUpdateBat);
            }
        }
        else
        {
            CheckForUpdates();
        }
    }

    public void CheckForUpdates()
    {
        WWWForm form = new WWWForm();
        form.AddField("vtype", "connector");
        // The server receives the component type and the currently recorded connector version.
        form.AddField("version", VersionManager.GetInstance().GetConnVersion());
        StartCoroutine(WaitForVersionCheck(form));
    }

    IEnumerator WaitForVersionCheck(WWWForm form)
    {
        using (UnityWebRequest www = UnityWebRequest.Post(_apiUpdateUrl, form))
        {
            yield return www.SendWebRequest();

            // Transport failures and HTTP error statuses share this branch, and the request's
            // error text is shown to the user.
            if (www.isNetworkError || www.isHttpError)
            {
                OnApiConnectFail.Invoke();
                UIManager.GetInstance().SetNoticeText(www.error);
                UIManager.GetInstance().ShowError();
            }
            else
            {
                // Empty lines are dropped, so a trailing newline adds no entry; a body made only
                // of newlines yields zero entries.
                string[] results = www.downloadHandler.text.Split("\n".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);

                if(results == null || results.Length == 0)
                {
                    OnApiConnectFail.Invoke();
                    UIManager.GetInstance().SetNoticeText("An error occurred trying to check for updates.");
                    UIManager.GetInstance().ShowError();

                }
                else
                {
                    //OK or FAIL
                    if (results[0].Equals("FAIL,", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A first line of "FAIL," marks a reply whose remaining lines each
                        // describe one file as url,hash[,version]. latestVersion starts as the
                        // installed version and ends as the version of the last listed line; lines
                        // for 1.2 then 1.3 leave 1.3. With no file lines, an empty queue is handed
                        // over, the downloader at once reports finished, and the installed version
                        // is written back unchanged.
                        string latestVersion = VersionManager.GetInstance().GetConnVersion();
                        //This message contains files
                        _updateQueue = new FileDownload[results.Length - 1]; //first result line isnt a file to install
                        for (int i = 1; i < results.Length; i++)
                        {
                            //Split the string, prepare via FileDownload.
                            _updateQueue[i - 1] = new FileDownload(results[i]);
                            // Gives each file the same folder name the downloader was given in
                            // Start, so hash checks read where the file was saved.
                            _updateQueue[i - 1].SetFolder("");
                            latestVersion = _updateQueue[i - 1].GetVersionName();
                        }
                        OnUpdateQueue.Invoke();
                        _queueDownloader.AddLinkToDownload(_updateQueue);
                        _latestVersion = latestVersion;
                        // Arms the completion check in Update.
                        _isDownloadStarted = true;
                    }
                    else if (results[0].Equals("OK, Version Match", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        // On "OK, Version Match", no queue is started and the finished flag keeps
                        // Update from writing a version or re-checking.
                        OnVersionMatch.Invoke();
                        _isUpdateFinished = true;
                        //Version Match, just continue
                    }
                    else
                    {
                        // Any other first line is treated as a failed check.
                        OnApiConnectFail.Invoke();
                        UIManager.GetInstance().SetNoticeText("An Unknown Error has occurred in checking for updates.");
                        UIManager.GetInstance().ShowError();
                    }
                }
            }
        }
    }

}
