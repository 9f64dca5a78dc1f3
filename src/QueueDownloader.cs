/*
 * Downloads FileDownload items one at a time from a FIFO queue, driven entirely from Update. Each
 * frame it refreshes per-file and total progress sliders. When the DownloadManager reports
 * completion, it waits two seconds in a coroutine, verifies the SHA-256 hash, puts a mismatching
 * file back at the end of the queue and replaces the manager. _queueStatus carries the state
 * between frames: NoFilesAdded keeps Update idle, FileStarted means a download is running, and
 * WaitingForFiles lets the next file be dequeued. Callers add files with AddLinkToDownload and
 * poll IsQueueFinished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using SelneNex.Utils;

/// <summary>
/// QueueDownloader. Manages itself to pickup FileDownload classes for downloading. 
/// </summary>
[System.CLSCompliant(false)]
public class QueueDownloader : MonoBehaviour
{
    [Header("Progress")]
    public Slider _fileProgressBar;
    public Slider _totalProgressBar;
    public Slider _fileGlintHandeler;
    public Slider _totalGlintHandeler;
    /// <summary>
    /// Counts every enqueue, including re-queues after a hash mismatch, and serves as the total
    /// sliders' maximum.
    /// </summary>
    public int _totalFiles = 0;

    [Header("Interactions")]
    public GameObject _statusWindow;

    [Header("Events")]
    private Color _fileGlintAlphaC;
    private Color _totalGlintAlphaC;

    /// <summary>
    /// Replaced after each finished file so the next download starts with a clear completion
    /// status.
    /// </summary>
    private DownloadManager _manager = new DownloadManager();
    private string _downloadFolder = "updates";
    private bool _verifyHash = true;
    private Queue<FileDownload> _downloadQueue;
    /// <summary>
    /// One entry per started download, so a re-queued file appears twice; the queue itself never
    /// clears it.
    /// </summary>
    private List<string> _extractedPaths = new List<string>();
    /// <summary>
    /// Update returns at once while this is NoFilesAdded, and the array overload of
    /// AddLinkToDownload moves it to WaitingForFiles.
    /// </summary>
    public QueueStatus _queueStatus;
    private FileDownload _currentFile;
    /// <summary>
    /// Two-step handshake with VerifyAndContinueWithDelay. _isWaiting keeps later frames from
    /// starting more coroutines while completion is still reported, and _waitingFinished, set by
    /// the coroutine, lets the hash check run once.
    /// </summary>
    private bool _isWaiting = false;
    private bool _waitingFinished = false;

    // Use this for initialization
    private void Start()
    {
        // The queue is created here, so AddLinkToDownload may only be called after Start has run.
        _downloadQueue = new Queue<FileDownload>();

        if (_fileProgressBar != null)
        {
            _fileProgressBar.minValue = 0;
            _fileProgressBar.maxValue = 100;
        }
        if (_fileGlintHandeler != null)
        {
            _fileGlintHandeler.minValue = 0;
            _fileGlintHandeler.maxValue = 100;
            // Stores the handle's starting colour, whose alpha is then animated.
            _fileGlintAlphaC = _fileGlintHandeler.handleRect.GetComponent<Image>().color;
        }
        if (_totalProgressBar != null)
        {
            _totalProgressBar.minValue = 0;
            _totalProgressBar.maxValue = 100;
        }
        if (_totalGlintHandeler != null)
        {
            _totalGlintHandeler.minValue = 0;
            _totalGlintHandeler.maxValue = 100;
            _totalGlintAlphaC = _totalGlintHandeler.handleRect.GetComponent<Image>().color;
        }

        if (_statusWindow != null)
        {
            _statusWindow.SetActive(false);
        }
    }

    public void clearUnfinishedFiles()
    {
        // Deletes every file in the download folder whose path does not contain "_DONE.zip".
        string[] download_files = Directory.GetFiles(FilePathUtil.GetLocalFolder(_downloadFolder));
        foreach (var file in download_files)
        {
            if (!file.Contains("_DONE.zip"))
            {
                //Delete un-complted files..
                FileInfo file_info = new FileInfo(file);
                file_info.Delete();
            }
        }
    }

    // Update is called once per frame
    private void Update()
    {
        // Idle until the first batch of files is added.
        if (_queueStatus == QueueStatus.NoFilesAdded)
        {
            return;
        }

        //Update File Progress
        if (_queueStatus != QueueStatus.WaitingForFiles)
        {
            if (_fileProgressBar != null && _fileGlintHandeler != null)
            {
                UIManager.SetDetail(_manager.GetCurrentProgress() + "%", 4);
                // Eases the bar toward the manager's percentage; at 60 fps, Time.deltaTime * 10 is
                // about 0.17, so each frame closes roughly a sixth of the gap.
                _fileProgressBar.value = Mathf.Lerp(_fileProgressBar.value, _manager.GetCurrentProgress(), Time.deltaTime * 10);
                // The glint sweeps only while a download is active; after completion or cancel it
                // is parked on the bar value and hidden.
                if (!_manager.GetCancellationStatus() && !_manager.GetDownloadCompletionsStatus())
                {
                    UpdateProgressAnimation(_fileProgressBar, _fileGlintHandeler, ref _fileGlintAlphaC);
                }
                else
                {
                    _fileGlintHandeler.value = _fileProgressBar.value;
                    _fileGlintAlphaC.a = 0;
                }
            }
        }
        

        //Update Total Progress
        if (_queueStatus != QueueStatus.WaitingForFiles)
        {
            if (_totalProgressBar != null && _totalGlintHandeler != null)
            {
                UpdateProgressAnimation(_totalProgressBar, _totalGlintHandeler, ref _totalGlintAlphaC);
            }
        }

        //Finished Downloading
        if (_queueStatus != QueueStatus.WaitingForFiles)
        {
            // Completion is seen on many frames, so this block first starts the delay and only
            // acts once the coroutine has finished.
            if (_manager.GetDownloadCompletionsStatus())
            {
                if(!_isWaiting)
                {
                    //Wait for the extraction to complete before doing next check
                    Debug.Log("Download Completed, Trigger Verify With Delay");
                    _isWaiting = true;
                    StartCoroutine(VerifyAndContinueWithDelay(2f));
                }
                else if (_waitingFinished)
                {
                    _waitingFinished = false;
                    Debug.Log("Finished Waiting, now doing hash check..");

                    //Check hash
                    if(_verifyHash && !_currentFile.VerifyHash())
                    {
                        if (_totalProgressBar != null)
                        {
                            _totalProgressBar.value = _totalProgressBar.value - 1;
                        }
                        //Invalid hash, try to re-download
                        Debug.LogError("Invalid Hash for file: " + _currentFile.GetFilename() + ". Redownloading at end of queue.");
                        AddLinkToDownload(_currentFile);
                    }
                    else
                    {
                        Debug.Log("Hash Check Valid!");
                    }

                    // A fresh manager, so this download's completion flag does not end the next
                    // file at once.
                    _manager = new DownloadManager();
                    _queueStatus = QueueStatus.WaitingForFiles;
                    Debug.Log("Download Finished");
                    if (_totalProgressBar != null)
                    {
                        _totalProgressBar.value = _totalProgressBar.value + 1;
                    }
                    _isWaiting = false;
                }
                
            }
        }

        //Pick Up Next File

        if (_queueStatus == QueueStatus.WaitingForFiles && _downloadQueue.Count > 0)
        {
            // Set before starting, so the final block further down does not run in the same frame.
            _queueStatus = QueueStatus.FileStarted;
            _currentFile = _downloadQueue.Dequeue();
            Debug.Log("Downloading file: " + _currentFile.GetDownloadURL());
            Debug.Log("Download Folder: " + FilePathUtil.GetLocalFolder(_downloadFolder));
            // Uses only the URL's path, so a query string is excluded; a path ending in
            // /files/pack.zip?x=1 gives "pack.zip".
            string extractedPath = System.IO.Path.GetFileName(new Uri(_currentFile.GetDownloadURL()).LocalPath);
            string fullExtractedPath = FilePathUtil.GetLocalFolder(_downloadFolder) + extractedPath;
            _extractedPaths.Add(fullExtractedPath);
            _currentFile.SetExtractedPath(fullExtractedPath);

            try 
            {
                // An exception is only logged. The status stays FileStarted, and the queue moves
                // on only when this manager reports completion.
                _manager.DownloadFileAsync(_currentFile.GetDownloadURL(), FilePathUtil.GetLocalFolder(_downloadFolder), syvanex.Utils.DownloadMode.Resumable, "", true);
            }
            catch (Exception ex)
            {
                Debug.LogError("Failed to Download File: " + extractedPath);
                Debug.LogError(ex.ToString());
            }
            
        }

        

        //Finished
        if (_queueStatus == QueueStatus.WaitingForFiles && _downloadQueue.Count <= 0)
        {
            // Runs on every frame while idle with an empty queue, holding both bars full and
            // hiding the total glint.
            if (_fileProgressBar != null)
            {
                _fileProgressBar.value = _fileProgressBar.maxValue;
            }
            if (_totalProgressBar != null)
            {
                _totalProgressBar.value = _totalProgressBar.maxValue;
            }
            if (_totalGlintHandeler != null)
            {
                _totalGlintHandeler.value = _totalProgressBar.value;
                _totalGlintAlphaC.a = 0;
            }
        }

    }
    private void OnDestroy()
    {
        _manager = null;
    }

    /// <summary>
    /// Yields for the given seconds and then signals Update through _waitingFinished.
    /// </summary>
    IEnumerator VerifyAndContinueWithDelay(float time)
    {
        Debug.Log("Waiting for " + time + " seconds...");
        yield return new WaitForSeconds(time);
        _waitingFinished = true;
    }

    /// <summary>
    /// The handle colour is set from the previous frame's alpha. While the glint trails the bar by
    /// more than 0.1, it moves toward the bar, fading in below 90 % of the bar value and out above
    /// it. Once caught up, it jumps back to 0 to sweep again. With the bar at 50 and the glint at
    /// 30, the glint advances and the alpha rises because it is still under 45.
    /// </summary>
    private void UpdateProgressAnimation(Slider progressBar, Slider glint, ref Color color)
    {
        glint.handleRect.GetComponent<Image>().color = color;
        if (glint.value < progressBar.value - 0.1)
        {
            glint.value = Mathf.Lerp(glint.value, progressBar.value, Time.deltaTime * 5);
            if (glint.value < progressBar.value * 0.9)
            {
                color.a = Mathf.Lerp(color.a, 1, Time.deltaTime);
            }
            else
            {
                color.a = Mathf.Lerp(color.a, 0, Time.deltaTime);
            }
        }
        else
        {
            if (glint.value >= progressBar.value - 0.1)
            {
                glint.value = 0;
            }
        }
    }

    /// <summary>
    /// Sets the path in which will download files to.
    /// </summary>
    /// <param name="target">The local path to save files to..(tested with Temp folder for updates)</param>
    public void SetDownloadFolder(string target)
    {
        _downloadFolder = target;
    }

    /// <summary>
    /// Set whether to perform sha256 hash comparing after download has finished.
    /// </summary>
    /// <param name="value">True: perform hash check. False: Skip Hash Checking</param>
    public void SetVerifyHash(bool value)
    {
        _verifyHash = value;
    }

    /// <summary>
    /// Returns a copy, so callers cannot alter the internal list.
    /// </summary>
    public string[] GetExtractedPaths()
    {
        return _extractedPaths.ToArray();
    }

    public void ClearExtractedPaths()
    {
        _extractedPaths.Clear();
    }

    public void ResetQueue()
    {
        // Resets the queue, paths, count and status, and restores slider ranges to 0..100. Slider
        // values, _manager and _currentFile are left unchanged.
        _downloadQueue = new Queue<FileDownload>();
        _extractedPaths = new List<string>();
        _totalFiles = 0;
        _queueStatus = QueueStatus.WaitingForFiles;
        if (_fileProgressBar != null)
        {
            _fileProgressBar.minValue = 0;
            _fileProgressBar.maxValue = 100;
        }
        if (_fileGlintHandeler != null)
        {
            _fileGlintHandeler.minValue = 0;
            _fileGlintHandeler.maxValue = 100;
            _fileGlintAlphaC = _fileGlintHandeler.handleRect.GetComponent<Image>().color;
        }
        if (_totalProgressBar != null)
        {
            _totalProgressBar.minValue = 0;
            _totalProgressBar.maxValue = 100;
        }
        if (_totalGlintHandeler != null)
        {
            _totalGlintHandeler.minValue = 0;
            _totalGlintHandeler.maxValue = 100;
            _totalGlintAlphaC = _totalGlintHandeler.handleRect.GetComponent<Image>().color;
        }
    }

    /// <summary>
    /// Moves the status out of NoFilesAdded only after enqueuing. An empty array does this too,
    /// which makes IsQueueFinished true at once.
    /// </summary>
    public void AddLinkToDownload(FileDownload[] links)
    {
        for (int i = 0; i < links.Length; i++)
        {
            AddLinkToDownload(links[i]);
        }
        if (_queueStatus == QueueStatus.NoFilesAdded)
        {
            _queueStatus = QueueStatus.WaitingForFiles;
        }
    }

    /// <summary>
    /// Leaves the status untouched and widens the total sliders to the new count, so 3 calls give a
    /// maximum of 3.
    /// </summary>
    public void AddLinkToDownload(FileDownload link)
    {
        _downloadQueue.Enqueue(link);
        _totalFiles++;
        if (_totalProgressBar != null)
        {
            _totalProgressBar.minValue = 0;
            _totalProgressBar.maxValue = _totalFiles;
        }
        if (_totalGlintHandeler != null)
        {
            _totalGlintHandeler.minValue = 0;
            _totalGlintHandeler.maxValue = _totalFiles;
        }
    }

    public bool IsQueueFinished()
    {
        // False while NoFilesAdded or during a download, so it turns true only after a batch was
        // added and every file was processed.
        if (_queueStatus == QueueStatus.WaitingForFiles && _downloadQueue.Count <= 0)
        {
            return true;
        }
        return false;
    }
}
