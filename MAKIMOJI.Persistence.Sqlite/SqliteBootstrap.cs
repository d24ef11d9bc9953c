using System.Data.SQLite;

namespace MAKIMOJI.Persistence.Sqlite
{
    internal static class SqliteBootstrap
    {
        /// <summary>
        /// Returns an unopened connection; the builder quotes the path, so any file name is safe
        /// in the connection string.
        /// </summary>
        internal static SQLiteConnection CreateConnection(string path)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder { DataSource = path };
            return new SQLiteConnection(builder.ToString());
        }

        /// <summary>
        /// Foreign keys on, the rollback journal kept (DELETE, so a project stays one file) and
        /// full sync on every commit.
        /// </summary>
        internal static void ApplySafePragmas(SQLiteConnection connection)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = DELETE; PRAGMA synchronous = FULL;";
                command.ExecuteNonQuery();
            }
        }
    }
}
