namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel
{
    /// <summary>
    /// Call RegisterViewModels(true) to clear existing registrations before registering again.
    /// </summary>
    public interface IViewModelLocator
    {
        /// <summary>
        /// Registers the view models into the MVVM Light ServiceLocator
        /// </summary>
        void RegisterViewModels(bool cleanRegister);
    }
}
