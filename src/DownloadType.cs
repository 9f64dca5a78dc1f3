/// <summary>
/// DownloadType. What a FileDownload is fetched for.
/// </summary>
public enum DownloadType
{
    None,
    ClientInstall
}
