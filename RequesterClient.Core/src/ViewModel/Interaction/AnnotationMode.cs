/*
 * Annotation states; Off comes first, so an unset value is Off.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction
{
    public enum AnnotationMode
    {
        Off,
        NoneSelected,

        Line,
        Text,
        Pointer
    }
}
