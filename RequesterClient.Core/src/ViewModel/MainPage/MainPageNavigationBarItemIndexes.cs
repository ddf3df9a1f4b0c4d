/*
 * Main page navigation bar items with explicit zero-based index values.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.MainPage
{
    public enum MainPageNavigationBarItemIndexes
    {
        Incidents = 0,
        Contacts = 1,
        Documents = 2,
        Avatar = 3
    }
}
