/*
 * Lists stored files grouped by creation day and lets the user open, send or remove them.
 * Initialize reads a FileListParameter that fixes the incident id and viewer mode.
 * UpdateFileViewer then loads the files, optionally limited to that incident, attaches each file's
 * incident and rebuilds FileGroups. The header button switches between the incident's files and
 * all files, and refresh reloads with the current filter. Tapping an item opens it through a
 * preview page or the platform chooser, while its submenu offers actions that depend on the viewer
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.FileViewer
{
    /// <summary>
    /// Carries the incident id and viewer mode into Initialize. The default incident id of -1 means
    /// no incident, so the list starts unfiltered.
    /// </summary>
    public class FileListParameter
    {
        public static FileListParameter Default { get; } = new FileListParameter();
        
        public long IncidentId { get; }
        public FileViewerMode ViewerMode { get; }
        
        public FileListParameter(long incidentId = -1, FileViewerMode viewerMode = FileViewerMode.DefaultLibrary)
        {
            IncidentId = incidentId;
            ViewerMode = viewerMode;
        }
        
        public override string ToString()
        {
            return $"{nameof(IncidentId)}: {IncidentId}, {nameof(ViewerMode)}: {ViewerMode}";
        }
    }
    
    public class FileListViewModel : BaseListViewModel
    {
        private readonly IFileManager fileManager;
        private readonly IFileAccess fileAccess;
        
        private ObservableCollection<DateGroup<FileListViewItem>> fileGroups;
        /// <summary>
        /// -1 means no incident. Any value above zero enables filtering, the back button and the
        /// filter header text.
        /// </summary>
        private long incidentId = -1;
        /// <summary>
        /// Whether the loaded list is limited to incidentId; the header button toggles it.
        /// </summary>
        private bool filterListByIncident;

        private FileListViewItem selectedFile;

        private string headerButtonText;

        private FileViewerMode viewerMode;
        
        public ICommand HeaderButtonCommand { get; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.FileViewerPage;
        
        public FileListViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            IFileManager fileManager,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            IFileAccess fileAccess,
            IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.fileManager = fileManager;
            this.fileAccess = fileAccess;
            
            HeaderButtonCommand = new SafeCommandAsync(async () =>
            {
                // The title is computed for the flag's new value before the flag flips. For
                // example, from unfiltered it becomes the show-all text, and then the list reloads
                // filtered.
                UpdateEditButtonTitleText(!filterListByIncident);
                filterListByIncident = !filterListByIncident;
                await UpdateFileViewer(filterListByIncident);
            });        
        }

        public override bool IsBackButtonVisible
        {
            get
            {
                // Visible for an incident's list, on phones, or in profile picture preview.
                // Initialize raises a change for it because incidentId and viewerMode are set
                // there.
                return incidentId > 0 || DeviceManager.IsPhone || viewerMode == FileViewerMode.ProfilePicturePreview;
            }
        }
        
        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);
            
            var fileListParameter = parameter as FileListParameter;
            // Without a FileListParameter, the earlier incident, mode and file list stay as they
            // were.
            if (fileListParameter == null) return;
            
            this.incidentId = fileListParameter.IncidentId;           
            this.filterListByIncident = fileListParameter.IncidentId > 0;
            this.viewerMode = fileListParameter.ViewerMode;
            RaisePropertyChanged(nameof(IsBackButtonVisible));
            // Clearing the selection lets the same item fire its command again the next time it is
            // tapped.
            SelectedFile = null;

            UpdateEditButtonTitleText(filterListByIncident);
            await UpdateFileViewer(filterListByIncident);
            
        }

        /// <summary>
        /// Reloads with the current filter state rather than the one set by Initialize.
        /// </summary>
        internal override Task DoRefresh() => UpdateFileViewer(filterListByIncident);

        /// <summary>
        /// Left empty, so connectivity changes do nothing on this page.
        /// </summary>
        protected override void ConnectivityChanged(object sender, ConnectivityChangedEventArgs connectivityChangedEventArgs)
        {         
        }
        
        public FileListViewItem SelectedFile
        {
            get => selectedFile;
            set
            {
                // Runs only when the selection changes to a non-null item. The item's command
                // receives the file model.
                if (!Set(ref selectedFile, value) || selectedFile == null) return;
                selectedFile.OnSelectedCommand.Execute(value.Model);
            }
        }

        /// <summary>
        /// Any exception while opening is replaced by a generic error dialog.
        /// </summary>
        internal async Task HandleSelectedFile(File file)
        {
            try
            {
                await OpenFile(file);
            }
            catch (Exception)
            {
                await DialogService.ShowError(AppResources.FileOpenErrorNotificiation);
            }
        }
        
        private async Task OpenFile(File file)
        {
            var type = File.GetMediaType(file);

            switch (type)
            {
                case MediaType.Video:
                    await NavigationService.NavigateTo(
                        NavigationTarget.VideoPreviewPage, 
                        new MediaPageParameter(file, incidentId > 0 ? incidentId : file.IncidentId, viewerMode));
                    break;
                
                case MediaType.Image:
                    await NavigationService.NavigateTo(
                        NavigationTarget.ImagePreviewPage, 
                        new MediaPageParameter(file, incidentId > 0 ? incidentId : file.IncidentId, viewerMode));
                    break;
                
                default:
                    // A file that is neither video nor image is handed to the platform's open-with
                    // chooser.
                    await fileAccess.OpenFileWithChooser(file);
                    break;
            }
        }

        private async Task SendFile(File value)
        {
            var path = fileAccess.GetAbsolutePath(value);
            // The absolute path and incident id go out as a message to whatever receives
            // SendFileMessage, and the page then navigates back.
            Messenger.Default.Send(new SendFileMessage(path, incidentId));

            await NavigationService.GoBack();
        }

        public string HeaderButtonText
        {
            get => headerButtonText;
            set => Set(ref headerButtonText, value);
        }

        public ObservableCollection<DateGroup<FileListViewItem>> FileGroups
        {
            // Before the first load, each read returns a new empty collection, which is not kept.
            get => fileGroups ?? new ObservableCollection<DateGroup<FileListViewItem>>();
        }

        private async Task HandleFileItemSubmenuClick(File file)
        {
            // Open is always offered. Send is added only in MediaPreview, and Remove in
            // DefaultLibrary and MediaEditPreview. Any other mode, such as profile picture
            // preview, gets Open alone.
            var dict = new Dictionary<string, AutomationIdContainer<FileSubmenuSelection>>()
            {
                {AppResources.FileOpen, AutomationIdContainer.Create(FileSubmenuSelection.Open, "fileListScreen_optionsOpen_button")}
            };

            switch (viewerMode)
            {
                case FileViewerMode.MediaPreview:
                    dict.Add(AppResources.MediaEditSendButton, AutomationIdContainer.Create(FileSubmenuSelection.Send, "fileListScreen_optionsRemove_button"));
                    break;
                case FileViewerMode.DefaultLibrary:
                case FileViewerMode.MediaEditPreview:
                    dict.Add(AppResources.FileRemove, AutomationIdContainer.Create(FileSubmenuSelection.Remove, "fileListScreen_optionsRemove_button"));
                    break;
            }

            var selection = await DialogService.ShowActionSheet(dict);

            // A null result ends without any action.
            if (selection == null) return;
            switch (selection.Element)
            {
                case FileSubmenuSelection.Open:
                    await HandleSelectedFile(file);
                    break;     
                case FileSubmenuSelection.Send:
                    await SendFile(file);
                    break;
                case FileSubmenuSelection.Remove:
                    await RemoveFile(file);
                    break;
                case FileSubmenuSelection.Unknown:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private async Task RemoveFile(File file)
        {
            try
            {
                // Another load or removal is in progress, so this request is dropped.
                if (IsLoading) return;
                
                IsLoading = true;

                // An open preview page is left first, so it does not keep showing the file being
                // deleted.
                if (NavigationService.CurrentPage == NavigationTarget.VideoPreviewPage ||
                    NavigationService.CurrentPage == NavigationTarget.ImagePreviewPage)
                {
                    await NavigationService.GoBack();
                }
                
                await fileManager.RemoveFile(file);
             
                // remove single item
                var listItem = fileGroups.SelectMany(i => i).FirstOrDefault(i => i.Model.Id == file.Id);
                // The removed file's item is taken out of its day group, and an emptied group is
                // dropped, so the list updates without reloading every file.
                var group = fileGroups.First(g => g.Contains(listItem));
                group.Remove(listItem);
                if (!group.Any()) fileGroups.Remove(group);

                await NotificationManager.HandleNotification(new LocalAppNotification(
                    LocalAppNotificationType.System, 
                    "", 
                    $"Deleted {file.Name}", 
                    displayTime: 3000));

            }
            catch (Exception e)
            {
                await DialogService.ShowError(e.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task UpdateFileViewer(bool filtered)
        {
            try
            {
                // Skips the reload while another load or removal holds IsLoading.
                if (IsLoading == true) return;
                IsLoading = true;
                
                // When unfiltered, -1 is passed in place of an incident id.
                var files = await fileManager.GetAllFiles(filtered ? incidentId : -1);

                var fileListItems = files.Select(
                    f => new FileListViewItem(f, HandleSelectedFile, HandleFileItemSubmenuClick, true)).ToList();

                // Cached incidents are keyed by id. Duplicate ids make ToDictionary throw, which
                // ends in the error dialog.
                var incidents = (await Manager.GetCachedIncidents()).ToDictionary(i => i.Id, i => i);

                if (viewerMode == FileViewerMode.ProfilePicturePreview)
                {
                    // Profile picture preview shows images only.
                    fileListItems = fileListItems.Where(f => f.Model.MediaType == MediaType.Image).ToList();
                }
                
                foreach (var kv in fileListItems)
                {
                    var file = kv.Model;
                    // Files whose incident is not cached get a placeholder Incident holding only
                    // the id.
                    file.SetIncident(!incidents.ContainsKey(file.IncidentId) ? new Incident {Id = file.IncidentId} : incidents[file.IncidentId]);

                }

                // Sorting newest first before GroupBy, which keeps first-seen order, gives day
                // groups newest first with the newest files first inside each. For example, 10:00
                // and 09:00 today plus 18:00 yesterday give today (10:00, 09:00), then yesterday.
                fileGroups = new ObservableCollection<DateGroup<FileListViewItem>>(
                    fileListItems.OrderByDescending(f => f.Model.CreateDate).
                        GroupBy(f => f.Model.CreateDate.Date).
                        Select(group => new DateGroup<FileListViewItem>(group.Key, group)));
                
                // The whole collection is replaced, so the binding must be told that FileGroups
                // changed.
                RaisePropertyChanged(nameof(FileGroups));
            }
            catch (Exception ex)
            {
                await DialogService.ShowError(ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// When filtered, the show-all text appears. When unfiltered, the filter text appears only
        /// if an incident id exists; the global library shows no text.
        /// </summary>
        private void UpdateEditButtonTitleText(bool filtered)
        {
            if (filtered)
            {
                HeaderButtonText =  AppResources.FileViewerFilterAll;
                return;
            }
            
            // incident id is only set for incident files, not the global filelist ("Bibliothek")
            HeaderButtonText = incidentId > 0 ? AppResources.FileViewerFilterFilter : string.Empty;
        }
    }
}
