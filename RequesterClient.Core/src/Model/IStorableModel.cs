namespace SelmeVex.TeleService.RequesterClient.Core.Model
{
    /// <summary>
    /// Storable model with a typed primary key.
    /// </summary>
    public interface IStorableModel<TPk> : IStorableModel
    {
        /// <summary>
        /// The ID of the database object (i.e. Primary Key)
        /// </summary>
        TPk Id { get; set; }
    }
}
