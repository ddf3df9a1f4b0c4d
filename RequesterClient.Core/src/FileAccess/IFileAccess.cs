using System.IO;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.FileAccess
{
    /// <summary>
    /// Platform file operations within the app, temp and database folders.
    /// </summary>
    public interface IFileAccess
    {
        Task OpenFolder(string folderPath);

        /// <summary>
        /// When share is true, the chooser is opened for sharing rather than only opening the file.
        /// </summary>
        Task OpenFileWithChooser(string filePath, bool share = false);

        Task OpenFileWithChooser(File file, bool share = false);

        /// <summary>
        /// Moves the file to destinationPath.
        /// If destination is inside the app folder and a file with the same path exist, the file in destinationPath will be overwritten
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="destinationPath"></param>
        Task MoveFile(string sourcePath, string destinationPath);

        /// <summary>
        /// Copies only when the source is newer than the destination; otherwise the destination
        /// stays as it is.
        /// </summary>
        Task CopyFileIfNewer(string sourcePath, string destinationPath);

        Task<byte[]> LoadFile(File file);

        Task<byte[]> LoadFile(string filepath);

        bool FileExists(string filepath);
        bool FileExists(File file);

        void DeleteFile(string filepath);
        void DeleteFile(File file);

        /// <summary>
        /// Deletes all files stored for the user, for example on logout.
        /// </summary>
        Task DeleteAllUserData();

        string AppFolder { get; }
        string TempFolder { get; }
        string DatabaseFolder { get; }

        /// <summary>
        /// Returns the size in bytes of the file at the path.
        /// </summary>
        long GetFileSize(string path);
        string GetAbsolutePath(File file);
    }
}
