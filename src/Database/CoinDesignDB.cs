/*
 * Keeps coin designs in a SQLite table named cointypes, one row per design with an Id, a Name, a
 * CreatedBy value and a VoxelMap blob. The constructor has to run first, because it creates the
 * table when it is missing. After that, every method gets a fresh connection from GetConnection,
 * runs one parameterised statement through the extension helpers and closes the connection again.
 * No connection is kept open between calls.
 */
using Coinage.Database.Entities;
using Coinage.Extensions;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Linq;

namespace Coinage.Database;

internal class CoinDesignDB : SqliteDBBase
{
    /// <summary>
    /// The CREATE statement has no CreatedBy column, so that column only exists once
    /// TryAddNewColumns has run, and that call must come after the table is created.
    /// </summary>
    public CoinDesignDB(string filePath) : base(filePath, "cointypes")
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        connection.ExecuteNonQuery($"CREATE TABLE IF NOT EXISTS {Table} (Id INTEGER PRIMARY KEY, Name TEXT, VoxelMap BLOB)", null);
        TryAddNewColumns(connection, new Dictionary<string, string> { { "CreatedBy", "TEXT" } });
        connection.Close();
    }

    public CoinDesign CreateCoinDesign(CoinDesign coinType)
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        CoinDesign created = connection.ExecuteInsert(
            $"INSERT INTO {Table} (Name, CreatedBy, VoxelMap) VALUES (@Name, @CreatedBy, @VoxelMap)", coinType);
        connection.Close();
        return created;
    }

    public CoinDesign GetCoinDesign(long coinTypeId)
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        IEnumerable<CoinDesign> designs = connection.ExecuteQuery<CoinDesign>($"SELECT * FROM {Table} WHERE Id = @id LIMIT 1", new { id = coinTypeId });
        connection.Close();
        // FirstOrDefault gives null when no row has this id.
        return designs.FirstOrDefault();
    }

    public IEnumerable<CoinDesign> GetCoinDesigns(long skip, long take)
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        // Rows are sorted by Id, so skip 20 and take 10 return the 21st to 30th designs, which
        // keeps pages stable between calls.
        IEnumerable<CoinDesign> designs = connection.ExecuteQuery<CoinDesign>($"SELECT * FROM {Table} ORDER BY Id LIMIT @take OFFSET @skip", new{skip, take});
        connection.Close();
        return designs;
    }

    public IEnumerable<long> GetCoinDesignIds(long skip, long take)
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        IEnumerable<CoinDesign> designs = connection.ExecuteQuery<CoinDesign>($"SELECT Id FROM {Table} ORDER BY Id LIMIT @take OFFSET @skip", new{skip, take});
        connection.Close();
        // Only Id is selected, so every other property of each mapped CoinDesign stays unset, and
        // only the Id values are passed on.
        return designs.Select(d => d.Id);
    }
    
    public int CountCoinDesigns()
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        int count = connection.ExecuteCount(Table);
        connection.Close();
        return count;
    }

    public bool DeleteCoinDesign(long coinTypeId)
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        int rows = connection.ExecuteNonQuery($"DELETE FROM {Table} WHERE Id = @id", new { id = coinTypeId });
        connection.Close();
        // True when at least one row was removed; an id that does not exist gives false rather
        // than an error.
        return rows > 0;
    }
}
