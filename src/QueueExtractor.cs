/*
 * Extracts queued archive paths one at a time into the local folder with AsyncExtractor, driven
 * from Update in the same way as QueueDownloader but without hashing or a delay. Each frame it
 * refreshes the file and total progress sliders. When the extractor reports completion, it is
 * cancelled and replaced, and the status returns to WaitingForFiles so the next path is dequeued
 * on that same frame. Callers add paths with AddPathToExtract and poll IsQueueFinished.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using UnityEngine.UI;
using SelneNex.Utils;
using System;

/// <summary>
/// QueueExtractor. Manages itself to pickup individual files from a given directory, and extract them to a folder. This assumes files have been installed (downloaded) first.
/// </summary>
public class QueueExtractor : MonoBehaviour
{
    [Header("Progress")]
    public Slider _fileProgressBar;
    public Slider _totalProgressBar;
    public Slider _fileGlintHandeler;
    public Slider _totalGlintHandeler;
    /// <summary>
    /// Counts every enqueued path and sets the total sliders' maximum.
    /// </summary>
    public int _totalFiles = 0;

    [Header("Interactions")]
    public GameObject _statusWindow;

    private Color _fileGlintAlphaC;
    private Color _totalGlintAlphaC;
    /// <summary>
    /// A new instance per finished file, so the next path starts with a clear completion status.
    /// </summary>
    private AsyncExtractor _extractor = new AsyncExtractor();
    private Queue<string> _extractQueue;
    /// <summary>
    /// Same states as in QueueDownloader: NoFilesAdded keeps Update idle, FileStarted means
    /// extraction is running, and WaitingForFiles allows the next dequeue.
    /// </summary>
    public QueueStatus _queueStatus;

    // Use this for initialization
    void Start()
    {
        // Created here, so AddPathToExtract may only be called after Start has run.
        _extractQueue = new Queue<string>();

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

        if (_statusWindow != null)
        {
            _statusWindow.SetActive(false);
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (_queueStatus == QueueStatus.NoFilesAdded)
        {
            return;
        }

        //Update File Progress
        if (_queueStatus != QueueStatus.WaitingForFiles)
        {
            if (_fileProgressBar != null && _fileGlintHandeler != null)
            {
                UIManager.SetDetail("Progress: "+_extractor.GetProgress() + "%", 4);
                // The progress is cut to a whole number before easing, so 42.7 % is eased toward
                // 42.
                _fileProgressBar.value = Mathf.Lerp(_fileProgressBar.value, (int)_extractor.GetProgress(), Time.deltaTime * 10);
                if (!_extractor.GetExtractCompletionsStatus())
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

        //Finished Extraction
        if (_queueStatus != QueueStatus.WaitingForFiles)
        {
            // Completion is handled in a single frame: the extractor is cancelled, swapped for a
            // new one and the total bar advances by one.
            if (_extractor.GetExtractCompletionsStatus())
            {
                _extractor.CancelAsync();
                _extractor = new AsyncExtractor();
                _queueStatus = QueueStatus.WaitingForFiles;
                Debug.Log("Extraction Finished");
                if (_totalProgressBar != null)
                {
                    _totalProgressBar.value = _totalProgressBar.value + 1;
                }
            }
        }

        //Pick Up Next File

        if (_queueStatus == QueueStatus.WaitingForFiles && _extractQueue.Count > 0)
        {
            // Set before starting, so the final block below does not run in the same frame.
            _queueStatus = QueueStatus.FileStarted;
            string extractedPath = _extractQueue.Dequeue();
            Debug.Log("Extracting file: " + extractedPath);
            Debug.Log("Target Directory: " + FilePathUtil.GetLocalFolder());
            // Shows the archive name without its extension to the user.
            UIManager.GetInstance().SetNoticeText("Extracting Update File: " + Path.GetFileNameWithoutExtension(extractedPath));
            UIManager.GetInstance().ShowNotice();
            

            try
            {
                // Every archive is unpacked into the folder returned by
                // FilePathUtil.GetLocalFolder().
                _extractor.SetPaths(extractedPath, FilePathUtil.GetLocalFolder());
                _extractor.StartExtract();
            }
            catch(Exception ex)
            {
                Debug.Log("QueueExtractor Exception");
                Debug.Log(ex.ToString());
                // On an exception the path is dropped and the queue moves on to the next path; the
                // total bar is not advanced for it, but the final block fills the bar once the
                // queue is empty.
                _queueStatus = QueueStatus.WaitingForFiles;
            }

        }



        //Finished
        if (_queueStatus == QueueStatus.WaitingForFiles && _extractQueue.Count <= 0)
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
        // Cancels any running extraction when the object is destroyed.
        _extractor.CancelAsync();
    }

    /// <summary>
    /// Same glint sweep as in QueueDownloader: fade in below 90 % of the bar value, fade out above
    /// it, and restart from 0 once within 0.1 of the bar.
    /// </summary>
    private void UpdateProgressAnimation(Slider progressBar, Slider glint, ref Color color)
    {
        glint.handleRect.GetComponent<Image>().color = color;
        if (glint.value < progressBar.value - 0.1)
        {
            glint.value = Mathf.Lerp(glint.value, progressBar.value, Time.deltaTime*5);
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
    /// Writes _fileProgressBar.value directly, so a file bar must be assigned. Slider ranges and
    /// the current extractor are left unchanged.
    /// </summary>
    public void ResetQueue()
    {
        _extractQueue = new Queue<string>();
        _totalFiles = 0;
        _fileProgressBar.value = 0;
        _queueStatus = QueueStatus.WaitingForFiles;
    }

    public void AddPathToExtract(string[] links)
    {
        for (int i = 0; i < links.Length; i++)
        {
            AddPathToExtract(links[i]);
        }
        // Moves the status out of NoFilesAdded after enqueuing; an empty array makes
        // IsQueueFinished true at once.
        if (_queueStatus == QueueStatus.NoFilesAdded)
        {
            _queueStatus = QueueStatus.WaitingForFiles;
        }
    }

    public void AddPathToExtract(string link)
    {
        // Leaves the status untouched and widens the total sliders to the new count.
        _extractQueue.Enqueue(link);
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
        // False while NoFilesAdded or during an extraction.
        if (_queueStatus == QueueStatus.WaitingForFiles && _extractQueue.Count <= 0)
        {
            return true;
        }
        return false;
    }
}
