namespace SelmeVex.TeleService.RequesterClient.Core.Model
{
    /// <summary>
    /// Marker for models the repository can store; the key type is given by
    /// IStorableModel&lt;TPk&gt;.
    /// </summary>
    public interface IStorableModel
    {
    }
}
