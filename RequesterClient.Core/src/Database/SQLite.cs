/*
 * Base for platform SQLite providers: subclasses create the connection and delete the database,
 * and DisposeConnection closes, disposes and clears the shared Connection.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Database
{
    public abstract class SQLite : ISQLite
    {
        protected global::SQLite.SQLiteConnection Connection { get; set; }

        public abstract global::SQLite.SQLiteConnection GetConnection();

        protected void DisposeConnection()
        {
            this.Connection?.Close();
            this.Connection?.Dispose();
            this.Connection = null;
        }

        public abstract void DeleteDatabase();
    }
}
