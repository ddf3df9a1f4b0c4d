/*
 * Platform-independent file operations over folders that subclasses supply. It maps File records
 * to paths under AppFolder, moves and copies files, reads bytes, deletes single files and wipes
 * user data. Methods that take paths validate them and create the destination folder before any
 * work starts, and blocking IO runs on the thread pool through Task.Run. The File overloads go
 * through GetAbsolutePath, so a File with no name resolves to an empty path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Core.FileAccess
{
    public abstract class BaseFileAccess : IFileAccess
    {
        /// <summary>
        /// Resolved on the first log call, so the logger does not have to be registered when a
        /// subclass is constructed.
        /// </summary>
        private readonly Lazy<ILogger> logger = new Lazy<ILogger>(() => SimpleIoc.Default.GetInstance<ILogger>().Tag(nameof(BaseFileAccess)));

        protected ILogger Logger => logger.Value;

        public abstract string AppFolder { get; }

        public abstract string TempFolder { get; }
        
        public abstract string DatabaseFolder { get; }

        public abstract Task OpenFileWithChooser(string filePath, bool share = false);
        /// <summary>
        /// Does nothing by default; platforms that can open a folder override it.
        /// </summary>
        public virtual Task OpenFolder(string folderPath) => Task.CompletedTask;

        public Task OpenFileWithChooser(File file, bool share = false) =>
            OpenFileWithChooser(GetAbsolutePath(file), share);

        public Task MoveFile(string sourcePath, string destinationPath)
        {
            // Validation runs synchronously, so argument errors throw from the call itself and not
            // from the returned task.
            EnsurePathsAreValid(sourcePath, destinationPath);
            return Task.Run(() =>
            {
                System.IO.File.Move(sourcePath, destinationPath);
            });
        }

        public Task CopyFileIfNewer(string sourcePath, string destinationPath)
        {
            EnsurePathsAreValid(sourcePath, destinationPath);
            return Task.Run(() =>
            {
                var sourceFile = new FileInfo(sourcePath);
                var destinationFile = new FileInfo(destinationPath);

                // Copies when the destination is missing or older. For example, a source written
                // at 10:05 UTC and a destination at 10:00 UTC gives a copy; equal times skip it.
                bool shouldOverwrite = !destinationFile.Exists ||
                                       sourceFile.LastWriteTimeUtc > destinationFile.LastWriteTimeUtc;
                if (shouldOverwrite)
                {
                    System.IO.File.Copy(sourcePath, destinationPath, overwrite: true);
                }
            });
        }

        public Task<byte[]> LoadFile(File file)
        {
            // A null file and a file with no name are both reported as a null argument.
            if (string.IsNullOrEmpty(file?.Name))
            {
                throw new ArgumentNullException(nameof(file));
            }

            string absolutePath = GetAbsolutePath(file);

            return LoadFile(absolutePath);
        }
        
        public Task<byte[]> LoadFile(string filepath)
        {
            if (string.IsNullOrEmpty(filepath))
            {
                throw new ArgumentNullException(nameof(filepath));
            }

            return Task.Run(() =>
            {
                var fileBytes = System.IO.File.ReadAllBytes(filepath);

                return fileBytes;
            });
        }

        public bool FileExists(string filepath)
        {
            // Empty or null paths give false without touching the disk.
            return !string.IsNullOrEmpty(filepath) && System.IO.File.Exists(filepath);
        }
        
        public bool FileExists(File file) => FileExists(GetAbsolutePath(file));

        public void DeleteFile(string filepath)
        {
            // Deleting a path that does not exist does nothing.
            if (FileExists(filepath))
            {
                System.IO.File.Delete(filepath);
            }
        }
        
        public void DeleteFile(File file)
        {
            string absolutePath = GetAbsolutePath(file);
            DeleteFile(absolutePath);
        }

        public Task DeleteAllUserData()
        {
            var directories = new List<string> { AppFolder, TempFolder };
            var tasks = new List<Task>();
            foreach (string path in directories)
            {
                // Checked just before each folder's task starts, so a missing TempFolder throws
                // synchronously while the AppFolder cleanup task may already be running.
                if (!Directory.Exists(path))
                {
                    throw new DirectoryNotFoundException("absoluteFilePaths");
                }

                // Each folder is cleared on its own thread-pool task. Errors inside are logged and
                // not rethrown, so the returned task still completes.
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        var directoryInfo = new DirectoryInfo(path);
                        foreach (var dir in directoryInfo.GetDirectories())
                        {
                            // Subfolders, including the per-incident folders built by
                            // GetAbsolutePath, are removed with all their contents.
                            dir.Delete(recursive: true);
                        }

                        foreach (var file in directoryInfo.GetFiles())
                        {
                            // Only files directly in AppFolder survive: log.txt and any name
                            // containing TeleService.db3, so for example TeleService.db3-journal
                            // is kept as well.
                            bool isLogDbFile = (directoryInfo.ToString() == AppFolder) && 
                                               (file.Name == "log.txt" || file.Name.Contains("TeleService.db3"));
                            if (!isLogDbFile)
                            {
                                file.Delete();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(String.Empty, e);
                    }
                }));
            }

            return Task.WhenAll(tasks);
        }

        public long GetFileSize(string path)
        {
            var fileInfo = new FileInfo(path);
            // FileInfo.Length throws FileNotFoundException when the file does not exist.
            return fileInfo.Length;
        }
        
        public string GetAbsolutePath(File file)
        {
            if (file == null || string.IsNullOrEmpty(file.Name))
            {
                return string.Empty;
            }
            // A non-positive incident id puts the file at the top of AppFolder. For example,
            // IncidentId 0 with Name a.jpg gives AppFolder/a.jpg, and IncidentId 42 gives
            // AppFolder/42/a.jpg.
            if (file.IncidentId <= 0)
            {
                return Path.Combine(AppFolder, file.Name);
            }

            return Path.Combine(AppFolder, file.IncidentId.ToString(), file.Name);
        }
        
        private void EnsurePathsAreValid(string sourcePath, string destinationPath)
        {
            if (string.IsNullOrEmpty(sourcePath))
            {
                throw new ArgumentNullException(nameof(sourcePath));
            }
            if (string.IsNullOrEmpty(destinationPath))
            {
                throw new ArgumentNullException(nameof(destinationPath));
            }

            // A bare file name has no directory part and is rejected. Otherwise the folder is
            // created, which does nothing if it already exists.
            string destinationFolder = Path.GetDirectoryName(destinationPath);

            if (string.IsNullOrEmpty(destinationFolder))
            {
                throw new ArgumentNullException(nameof(destinationPath));
            }
            Directory.CreateDirectory(destinationFolder);
        }
        
    }
}
