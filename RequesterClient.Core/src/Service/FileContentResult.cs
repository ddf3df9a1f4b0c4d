namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    /// <summary>
    /// Result of a file download: the temporary file the content was written to.
    /// </summary>
    public class FileContentResult
    {
        public string DownloadedFileTempPath { get; set; }
    }
}
