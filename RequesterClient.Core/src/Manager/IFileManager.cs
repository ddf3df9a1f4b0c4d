/*
 * Declares the file store behind incidents: listing files, optionally for one incident id, saving
 * from a source path with or without a copy, downloading by id with cancellation and byte
 * progress, removing, and loading by id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public interface IFileManager
    {
        Task<IList<File>> GetAllFiles(long incidentId = -1);

        Task SaveFile(File file, string sourceFilePath, bool shouldCreateCopy);

        Task<File> DownloadFile(Guid fileId, long incidentId, DateTime createDate, Action<long> bytesReceived, CancellationToken cancellationToken = default);

        Task RemoveFile(File file);

        Task<File> LoadFileById(Guid fileId);
    }
}
