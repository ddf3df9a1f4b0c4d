/*
 * Gives the shared SQLite layer an Android database file, SQLite.db3 in the personal folder,
 * opening one connection lazily and reusing it; deleting closes that connection before removing
 * the file.
 */
using System;
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Database;

namespace Remote.Core.Droid.Database
{
    public class SQLiteDroid : SelmeVex.TeleService.RequesterClient.Core.Database.SQLite
    {
        private string path;

        public override SQLite.SQLiteConnection GetConnection()
        {
            var sqliteFilename = "SQLite.db3";
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal); // Documents folder

            path = Path.Combine(documentsPath, sqliteFilename);
            // The connection is created once and reused on later calls, while path is recomputed
            // each time to the same file.
            return Connection ?? (Connection = new SQLite.SQLiteConnection(path));
        }

        public override void DeleteDatabase()
        {
            DisposeConnection();

            GC.Collect();
            GC.WaitForPendingFinalizers();

            // path is set only in GetConnection, so GetConnection must have run before a delete.
            File.Delete(path);
        }
    }
}
