/*
 * Keeps incident files on disk and their records in the repository in step. Downloads go through
 * the API service to a temp path, and SaveFile then moves or copies them to a destination from
 * IFileAccess before storing the record. VersionFilepath picks a free name so that a file already
 * at the target path is not overwritten. Removal deletes the file on disk first, then the record.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using Remote.Sdk.Models;
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using System.Text.RegularExpressions;
using File = SelmeVex.TeleService.RequesterClient.Core.FileAccess.File;
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Repository;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public class FileManager : IFileManager
    {
        private readonly IFileAccess fileAccess;
        private readonly IApiService apiService;
        private readonly IRepository repository;

        public FileManager(IFileAccess fileAccess, IApiService apiService, IRepository repository)
        {
            this.fileAccess = fileAccess;
            this.apiService = apiService;
            this.repository = repository;
        }

        /// <summary>
        /// An incidentId of zero or less (the default -1) passes a null filter and returns every
        /// stored file; a positive id returns only that incident's files.
        /// </summary>
        public async Task<IList<File>> GetAllFiles(long incidentId = -1L) =>
            incidentId > 0L
                ? await repository.GetAllDataAsync<File>(file => file.IncidentId == incidentId)
                : await repository.GetAllDataAsync<File>(null);
        

        public async Task SaveFile(File file, string sourceFilePath, bool shouldCreateCopy)
        {
            // The stored name comes from the versioned path, so if report.pdf already exists the
            // file is saved as report_v1.pdf and file.Name becomes report_v1.pdf.
            var destinationFilePath = VersionFilepath(fileAccess.GetAbsolutePath(file));
            file.Name = Path.GetFileName(destinationFilePath);

            if (shouldCreateCopy)
            {
                await fileAccess.CopyFileIfNewer(sourceFilePath, destinationFilePath);
            }
            else
            {
                await fileAccess.MoveFile(sourceFilePath, destinationFilePath);
            }

            // shouldUpdateFile
            if (file.Id != Guid.Empty)
            {
                await repository.InsertOrUpdateAsync(file);
            }
        }

        public async Task RemoveFile(File file)
        {
            // The disk delete runs on the thread pool; if it throws, the repository record is not
            // deleted.
            await Task.Run(() => fileAccess.DeleteFile(file)) ;
            await repository.DeleteAsync(file);
        }

        public async Task<File> DownloadFile(Guid fileId, long incidentId, DateTime createDate, Action<long> bytesReceived, CancellationToken cancellationToken = default)
        {
            // An already stored record is reused; otherwise a new one starts with an empty name,
            // which is filled in from the temp file and then replaced by the versioned name in
            // SaveFile.
            var file = await LoadFileById(fileId) ?? new File(string.Empty, incidentId, createDate) { Id = fileId };
            var result = await apiService.DownloadFileAsync(fileId, bytesReceived, cancellationToken).ConfigureAwait(false);
            file.Name = Path.GetFileName(result.DownloadedFileTempPath);

            await SaveFile(file, result.DownloadedFileTempPath, shouldCreateCopy: false);
            return file;
        }

        public async Task<File> LoadFileById(Guid fileId) =>
            await repository.GetDataAsync<File>(x => x.Id == fileId);
        

        /// <summary>
        /// For an existing report_v3.pdf the regex gives base report and version 3. The loop then
        /// tries report_v3.pdf (taken), then report_v4.pdf and so on, and returns the first free
        /// path. A name without a _vN suffix starts at version 1.
        /// </summary>
        private string VersionFilepath(string filepath)
        {
            if (!fileAccess.FileExists(filepath))
            {
                return filepath;
            }

            var filenameWithoutExtension = Path.GetFileNameWithoutExtension(filepath);
            var match = Regex.Match(filenameWithoutExtension, @"^(.*)_v(\d+)$");
            var baseFilename = match.Success ? match.Groups[1].Value : filenameWithoutExtension;
            var version = match.Success ? int.Parse(match.Groups[2].Value) : 1;
            var versionedFilenameTemplate = Path.Combine(Path.GetDirectoryName(filepath), baseFilename + "_v{0}" + Path.GetExtension(filepath));

            while (fileAccess.FileExists(string.Format(versionedFilenameTemplate, version)))
            {
                version += 1;
            }

            return string.Format(versionedFilenameTemplate, version);
        }
    }
}
