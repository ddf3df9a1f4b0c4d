/*
 * Holds the navigation parameter that the image and video preview view models read: the file,
 * target incident, viewer mode and an optional temporary path. An empty TemporaryMediaPath, the
 * default, makes those viewers resolve the path from File; ToString tolerates a null File.
 */
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media
{
    public class MediaPageParameter
    {
        public File File { get; }
        public FileViewerMode ViewerMode { get; }
        public string TemporaryMediaPath { get; }
        public long TargetIncidentId { get; }

        public MediaPageParameter(File file, long targetIncidentId = 0, FileViewerMode viewerMode = FileViewerMode.MediaPreview, string temporaryMediaPath = "")
        {
            File = file;
            ViewerMode = viewerMode;
            TargetIncidentId = targetIncidentId;
            TemporaryMediaPath = temporaryMediaPath;
        }

        public override string ToString()
        {
            return $"{nameof(File)}: {File?.Name}, {nameof(ViewerMode)}: {ViewerMode}";
        }
    }
}
