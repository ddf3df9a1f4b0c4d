using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using System;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Local media that can be started after view permission is given; None starts nothing.
    /// </summary>
    public enum LocalMediaType
    {
        None,
        Camera,
        ScreenShare
    }

    /// <summary>
    /// Controls who holds the MainView permission in a call and keeps stream resolutions in step
    /// with it.
    /// </summary>
    public interface IConferenceViewManager
    {
        /// <summary>
        /// Requests the MainView permissions from the ServerAPI for another user.
        /// </summary>
        /// LocalMediaType that should be started after permission was given.
        Task RequestViewPermission(LocalMediaType localMediaToStart = LocalMediaType.None);

        /// <summary>
        /// Explicitly denies the view permission to the user
        /// </summary>
        Task DenyViewPermissionRequest(Guid userId);

        /// <summary>
        /// Yields the MainView permissions in the ServerAPI for another user.
        /// </summary>
        Task YieldViewPermission();

        /// <summary>
        /// Assigns MainView permission to a given user without the permission to yield it.
        /// </summary>
        /// <param name="userId"></param>
        Task AssignViewPermission(Guid userId, bool fullScreen = true);

        /// <summary>
        /// Updates the view permission to the requested user.
        /// </summary>
        /// <param name="userId">The profile id of the desired user.</param>
        /// <param name="fullScreen">indicated the new fullscreen state</param>
        Task UpdateViewPermission(Guid userId, bool fullScreen = true);

        /// <summary>
        /// Updates the MainView and SubView resolutions to the currently caches ViewPermissions.
        /// </summary>
        Task UpdateStreamResolution();

        /// <summary>
        /// Initializes the IConferenceViewManager with an initial set of up to 2 viewPermissions.
        /// </summary>
        /// <param name="incident"></param>
        Task Initialize(Incident incident);

        /// <summary>
        /// Permanently resets all view permissions to initial state.
        /// </summary>
        Task Reset();

        /// <summary>
        /// Returns true if the current user has the MainView permissions in the connected PostmaticModel.
        /// </summary>
        bool HasMainViewPermission { get; }

        /// <summary>
        /// StreamMedia of the user that is currently given the MainView permission
        /// </summary>
        IStreamMedia MainViewStreamMedia { get; }

        /// <summary>
        /// Triggers when the view dependency property reports a change.
        /// </summary>
        event EventHandler<Guid> ViewPermissionChanged;

        /// <summary>
        /// Update the incident which is currently used by the IConferenceViewManager.
        /// </summary>
        /// <param name="updatedIncident"></param>
        void UpdateIncident(Incident updatedIncident);
    }
}
