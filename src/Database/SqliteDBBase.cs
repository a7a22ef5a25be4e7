/*
 * Base for SQLite stores that keep one table per database file, named after the table, in a data
 * folder created during construction. Subclasses open a new connection for each operation through
 * GetConnection, can add columns that an older file lacks, and can shrink the file with Compact.
 */
using Coinage.Extensions;
using Microsoft.Data.Sqlite;

namespace Coinage.Database;

internal abstract class SqliteDBBase
{
    private readonly string _connectionString;

    protected string Table { get; }

    protected SqliteDBBase(string dataFolder, string table)
    {
        Directory.CreateDirectory(dataFolder);
        Table = table;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(dataFolder, $"{table}.db"),
            Pooling = false
        }.ToString();
    }

    protected SqliteConnection GetConnection()
    {
        return new SqliteConnection(_connectionString);
    }

    protected void TryAddNewColumns(SqliteConnection connection, Dictionary<string, string> columnNameToType)
    {
        // Column names are compared case-insensitively, as SQLite treats them, so a name with
        // different casing is not added a second time.
        HashSet<string> existing = new(StringComparer.OrdinalIgnoreCase);
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = $"PRAGMA table_info({Table})";
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                existing.Add(reader.GetString(reader.GetOrdinal("name")));
            }
        }

        foreach ((string name, string type) in columnNameToType)
        {
            if (!existing.Contains(name))
            {
                connection.ExecuteNonQuery($"ALTER TABLE {Table} ADD COLUMN {name} {type}", null);
            }
        }
    }

    public void Compact()
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        // VACUUM rewrites the database file, which releases the space left by deleted rows.
        connection.ExecuteNonQuery("VACUUM", null);
    }
}
