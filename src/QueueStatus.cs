/// <summary>
/// QueueStatus. State of QueueDownloader and QueueExtractor; NoFilesAdded is the default.
/// </summary>
public enum QueueStatus
{
    NoFilesAdded,
    WaitingForFiles,
    FileStarted
}
