/*
 * Runs a client update as a chain of stages driven by Unity. CheckForUpdates posts the current
 * version to _apiUpdateUrl, and WaitForVersionCheck parses the reply into a FileDownload queue
 * that goes to the QueueDownloader. After that, Update polls every frame and advances through
 * extract, patch tool, cleanup and version save. Each stage is guarded by a flag that its
 * predecessor unlocks. Progress and failures surface through the UnityEvents and UIManager. On
 * success, VersionManager stores the new version.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using SelneNex.Utils;

[CLSCompliant(false)]
public class UpdateManager : MonoBehaviour
{
    //Singleton instance of UpdateManager
    private static UpdateManager _instance;

    //Singleton Accessor
    public static UpdateManager GetInstance()
    {
        if (_instance == null)
        {
            _instance = new UpdateManager();
        }

        return _instance;
    }

    public string _currentVersion;
    public string _latestVersion;

    public string _tempDownloadPath;

    public string _apiUpdateUrl;

    /// <summary>
    /// Filled from the server reply; one entry per line after the first.
    /// </summary>
    public FileDownload[] _updateQueue;

    [Header("Events")]
    public UnityEvent OnVersionMatch;
    public UnityEvent OnUpdateQueue;
    public UnityEvent OnUpdateFinish;
    public UnityEvent OnApiConnectFail;
    public UnityEvent OnSkipUpdate;

    private QueueDownloader _queueDownloader;
    private QueueExtractor _queueExtractor;
    private ProcessController _updatePacker;
    /// <summary>
    /// Stage flags are set only in the order download, extract, pak, clean, version and are never
    /// cleared in this class, so the polling in Update runs the pipeline at most once per component
    /// instance.
    /// </summary>
    private bool _isDownloadStarted;
    private bool _isExtractStarted;
    private bool _isPakStarted;
    private bool _isCleanStarted;
    private bool _isVersionSet;

    // Start is called before the first frame update
    private void Start()
    {
        // The first started instance claims the singleton; later ones leave it unchanged.
        if (_instance == null)
        {
            _instance = this;
        }

        // A missing QueueDownloader or QueueExtractor throws here and is only logged, so
        // _currentVersion is still read below.
        try
        {
            _queueDownloader = gameObject.GetComponent(typeof(QueueDownloader)) as QueueDownloader;
            _queueDownloader.SetDownloadFolder("updates");
            _queueDownloader.SetVerifyHash(true);
            _queueDownloader.ResetQueue();

            _queueExtractor = gameObject.GetComponent(typeof(QueueExtractor)) as QueueExtractor;
            _queueExtractor.ResetQueue();

            _updatePacker = new ProcessController();
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to INIT:");
            Debug.LogError(e.ToString());
        }

        // Reading this triggers VersionManager to create or load its version files on first use.
        _currentVersion = VersionManager.GetInstance().GetUpdateVersion();
    }

    //Update is called once per frame
    private void Update()
    {
        if(!_isExtractStarted && _isDownloadStarted && _queueDownloader.IsQueueFinished())
        {
            try
            {
                // The flag is set before the call, so an exception does not retry extraction every
                // frame.
                _isExtractStarted = true;
                Debug.Log("Finished Downloading All, Starting Extractor");
                _queueExtractor.AddPathToExtract(_queueDownloader.GetExtractedPaths());
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to Extract:");
                Debug.LogError(e.ToString());
                // On extract failure all later flags are set, so the pak, cleanup and version
                // stages are skipped and OnUpdateFinish is not raised.
                _isPakStarted = _isCleanStarted = _isVersionSet = true;
                UIManager.GetInstance().SetNoticeText(e.Message);
                UIManager.GetInstance().ShowError();
            }
        }

        // Starts only after the extractor reports that its whole queue is done.
        if (!_isPakStarted && _isExtractStarted && _queueExtractor.IsQueueFinished())
        {
            try
            {
                _isPakStarted = true;
                Debug.Log("Finished Extracting All, Starting Packer");
                _updatePacker.OpenProcess(FilePathUtil.GetLocalFolder() + "patchtool.exe");
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to Open Paker:");
                Debug.LogError(e.ToString());
                // A failed pak launch skips cleanup and the version save.
                _isCleanStarted = _isVersionSet = true;
                UIManager.GetInstance().SetNoticeText(e.Message);
                UIManager.GetInstance().ShowError();
            }
        }

        // The patch tool counts as finished once its process is no longer open.
        if(!_isCleanStarted && _isPakStarted && !_updatePacker.IsOpen())
        {
            try
            {
                _isCleanStarted = true;
                Debug.Log("Finished Paking Files, Deleting Zip Files");
                // Every top-level file in the updates folder is deleted, whatever its extension.
                string[] deleteZipFiles = Directory.GetFiles(FilePathUtil.GetLocalFolder("updates"));
                foreach (string currentFile in deleteZipFiles)
                {
                    File.Delete(currentFile);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to CleanUp Zip Files:");
                Debug.LogError(e.ToString());
            }
        }

        // Also runs when cleanup threw, because _isCleanStarted was already set before the delete
        // loop.
        if(!_isVersionSet && _isCleanStarted)
        {
            try
            {
                _isVersionSet = true;
                // Persists the version taken from the last queued download so the next check sends
                // it.
                VersionManager.GetInstance().SetUpdateVersion(_latestVersion);
                OnUpdateFinish.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to Set Version:");
                Debug.LogError(e.ToString());
            }
        }
    }

    //resets the current version to a non existing one, for setting and reloading updates when auto-update is disabled
    public void ResetUpdates()
    {
        // reset version (for update)
        _currentVersion = "None";
        UIManager.GetInstance().SetNoticeText("Update Version Reset");
        UIManager.GetInstance().ShowNotice();

        //run updater if account is logged in
        if(LoginManager.GetInstance().IsLoggedIn()) CheckForUpdates();
    }

    //get all the files in the queue for updating
    public FileDownload[] GetDownloadQueue()
    {
        return _updateQueue;
    }

    //start checking for any updates
    public void CheckForUpdates()
    {
        //compile update form
        WWWForm form = new WWWForm();
        form.AddField("vtype", "update");
        // The server decides from this value whether updates are needed.
        form.AddField("version", _currentVersion);
        
        //run an api request and wait for it to complete
        StartCoroutine(WaitForVersionCheck(form));
    }

    // This request is to check for any new updates
    private IEnumerator WaitForVersionCheck(WWWForm form)
    {
        // Disposing the request after the coroutine resumes releases its native resources.
        using (UnityWebRequest request = UnityWebRequest.Post(_apiUpdateUrl, form))
        {
            yield return request.SendWebRequest();

            //issues connecting to the API
            if (request.isNetworkError || request.isHttpError)
            {
                // Transport or HTTP status errors fire OnApiConnectFail and show the request's
                // error text.
                OnApiConnectFail.Invoke();
                UIManager.GetInstance().SetNoticeText(request.error);
                UIManager.GetInstance().ShowError();
            }
            else
            {
                //display API response for error checking
                Debug.Log(request.downloadHandler.text);

                //split the response into parts delimited by a newline
                string[] responseSplit = request.downloadHandler.text.Split("\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                //is there any response data
                if(responseSplit == null || responseSplit.Length == 0)
                {
                    // A reply with no non-empty lines is treated as a connection failure.
                    OnApiConnectFail.Invoke();
                    UIManager.GetInstance().SetNoticeText("An error occurred trying to check for updates.");
                    UIManager.GetInstance().ShowError();
                }
                else
                {
                    //API is reporting there are updates available
                    if (responseSplit[0].Equals("FAIL,", StringComparison.OrdinalIgnoreCase))
                    {
                        //get the latest version details
                        string tempLatestVersion = _latestVersion;

                        ////init size of update queue
                        _updateQueue = new FileDownload[responseSplit.Length - 1];

                        //go through the response split for urls to download
                        for (int i = 1; i < responseSplit.Length; i++)
                        {
                            // Each line after the first becomes slot i-1; for example, "FAIL,"
                            // followed by two lines yields a queue of length 2.
                            _updateQueue[i - 1] = new FileDownload(responseSplit[i]);
                            _updateQueue[i - 1].SetFolder("updates");
                            // The version of the last line wins, and a reply with only "FAIL,"
                            // keeps the previous _latestVersion.
                            tempLatestVersion = _updateQueue[i - 1].GetVersionName();
                        }

                        //start downloading the update
                        OnUpdateQueue.Invoke();
                        // The whole queue is handed over at once, and _isDownloadStarted below
                        // then lets Update start polling the downloader.
                        _queueDownloader.AddLinkToDownload(_updateQueue);

                        //assign the latest version post loop (costly in loop statement)
                        _latestVersion = tempLatestVersion;
                        _isDownloadStarted = true;
                    }
                    //There are no updates from api
                    else if (responseSplit[0].Equals("OK, Version Match", StringComparison.OrdinalIgnoreCase))
                    {
                        // "OK, Version Match" means nothing to download, so no stage flags change.
                        OnVersionMatch.Invoke();
                    }
                    else {
                        OnApiConnectFail.Invoke();
                        // Any other first line is reported with its text appended, for diagnosis.
                        UIManager.GetInstance().SetNoticeText("An Unknown Error has occurred in checking for updates. (UM)" + responseSplit[0]);
                        UIManager.GetInstance().ShowError();
                    }
                }
            }
        }
    }
}
