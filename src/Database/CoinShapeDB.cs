/*
 * Keeps coin shapes in a SQLite table named coinshapes, one row per shape with a name, a creator,
 * the outline points, the placement of the design area and its scale. The constructor creates the
 * table when it is missing; every later call opens its own connection, runs one parameterised
 * statement and closes it. No connection is kept open between calls.
 */
using Coinage.Database.Entities;
using Coinage.Extensions;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Linq;

namespace Coinage.Database;

internal class CoinShapeDB : SqliteDBBase
{
    public CoinShapeDB(string filePath) : base(filePath, "coinshapes")
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        // CreatedBy is part of the CREATE statement here, so this table needs no extra column
        // step. ShapePoints and DesignPosition are stored as blobs.
        connection.ExecuteNonQuery($"CREATE TABLE IF NOT EXISTS {Table} (Id INTEGER PRIMARY KEY, Name TEXT, CreatedBy TEXT, ShapePoints BLOB, DesignPosition BLOB, DesignScale INT)", null);
        connection.Close();
    }

    public CoinShape CreateCoinShape(CoinShape coinShape)
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        CoinShape created = connection.ExecuteInsert(
            $"INSERT INTO {Table} (Name, CreatedBy, ShapePoints, DesignPosition, DesignScale) VALUES (@Name, @CreatedBy, @ShapePoints, @DesignPosition, @DesignScale)", coinShape);
        connection.Close();
        return created;
    }

    public CoinShape GetCoinShape(long coinShapeId)
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        IEnumerable<CoinShape> coinShapes =
            connection.ExecuteQuery<CoinShape>($"SELECT * FROM {Table} WHERE Id = @id LIMIT 1", new { id = coinShapeId });
        connection.Close();
        // Null when no shape has this id.
        return coinShapes.FirstOrDefault();
    }

    public IEnumerable<CoinShape> GetCoinShapes(long skip, long take)
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        // Sorting by Id keeps pages stable: skip 0 and take 5 give the five lowest Ids.
        var coinShapes = connection.ExecuteQuery<CoinShape>($"SELECT * FROM {Table} ORDER BY Id LIMIT @take OFFSET @skip", new { skip, take});
        connection.Close();
        return coinShapes;
    }

    public IEnumerable<long> GetCoinShapeIds(long skip, long take)
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        IEnumerable<CoinShape> shapes = connection.ExecuteQuery<CoinShape>($"SELECT Id FROM {Table} ORDER BY Id LIMIT @take OFFSET @skip", new { skip, take});
        connection.Close();
        // Only Id is selected, so the other properties of each mapped CoinShape stay unset.
        return shapes.Select(s => s.Id);
    }

    public int CountCoinShapes()
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        int count = connection.ExecuteCount(Table);
        connection.Close();
        return count;
    }

    public bool DeleteCoinShape(long coinShapeId)
    {
        using SqliteConnection connection = GetConnection();
        connection.Open();
        int rows = connection.ExecuteNonQuery($"DELETE FROM {Table} WHERE Id = @id", new { id = coinShapeId });
        connection.Close();
        // An unknown id gives false instead of an error.
        return rows > 0;
    }
}
