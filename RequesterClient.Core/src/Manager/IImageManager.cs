/*
 * Declares only a parameterless Initialize method.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public interface IImageManager
    {
        void Initialize();
    }
}
