namespace SelmeVex.TeleService.RequesterClient.Core.Common.Exception
{
    /// <summary>
    /// A file with no content was given for upload.
    /// </summary>
    public class EmptyFileException : System.Exception
    {
        public EmptyFileException() : base("The file is empty.")
        {
        }
    }
}
