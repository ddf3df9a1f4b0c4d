namespace SelmeVex.TeleService.RequesterClient.Core.Database

{

    /// <summary> Represents a database interface. </summary>

    /// <summary> Is implemented as Singleton. </summary>

    public interface ISQLite

    {

        /// <summary> Gets the database connection. </summary>

        /// <returns> The initialized database connection. </returns>

        /// <remarks> Lazy instantiaon will occur on first call </remarks>

        global::SQLite.SQLiteConnection GetConnection();



        /// <summary> Deletes the database. </summary>

        /// <remarks> Will recreate database on whatever under <see cref="GetConnection"/>. </remarks>

        void DeleteDatabase();

    }

}
