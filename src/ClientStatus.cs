/// <summary>
/// ClientStatus. The steps of ClientManager's install flow.
/// </summary>
public enum ClientStatus
{
    WaitingToBegin,
    BeginCheckVersion,
    CheckingVersion,
    BeginCheckNextFile,
    CheckingNextFile,
    DownloadStarted,
    DownloadFinished,
    ExtractingStarted,
    ExtractingFinished,
    CleaningFiles,
    FileFinished,
    QueueFinished,
    UpdatingVersion,
    VersionMatch,
    Finished,
    Error
}
