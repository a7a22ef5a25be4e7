/*
 * Reflection-based mapping between objects and SQLite. Commands bind each public property whose
 * @Name appears in the SQL, queries fill a new T for each row by matching column names to property
 * names, and inserts write the new row id back into Id. ToDbValue and FromDbValue mirror each
 * other: ushort arrays are stored as raw bytes, point arrays as Int32 pairs, FastVec2f as two
 * floats, and null as SQL NULL.
 */
using System.Reflection;
using Coinage.Database;
using Microsoft.Data.Sqlite;
using Vintagestory.API.MathTools;

namespace Coinage.Extensions;

internal static class SqliteConnectionExtensions
{
    public static int ExecuteNonQuery(this SqliteConnection connection, string sql, object parameters)
    {
        using SqliteCommand command = CreateCommand(connection, sql, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// T must have a writable Id property of type long; the row id is read by a second statement on
    /// the same connection right after the insert.
    /// </summary>
    public static T ExecuteInsert<T>(this SqliteConnection connection, string sql, T entity)
    {
        using SqliteCommand command = CreateCommand(connection, sql, entity);
        command.ExecuteNonQuery();
        command.CommandText = "SELECT last_insert_rowid()";
        // Clears the bound values so that last_insert_rowid runs as a plain statement.
        command.Parameters.Clear();
        typeof(T).GetProperty("Id")!.SetValue(entity, (long)command.ExecuteScalar()!);
        return entity;
    }

    public static List<T> ExecuteQuery<T>(this SqliteConnection connection, string sql, object parameters) where T : new()
    {
        using SqliteCommand command = CreateCommand(connection, sql, parameters);
        using SqliteDataReader reader = command.ExecuteReader();
        List<T> results = [];
        while (reader.Read())
        {
            T entity = new();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // GetProperty matches names case-sensitively, so a column named id does not fill
                // Id; columns with no matching property are skipped.
                PropertyInfo property = typeof(T).GetProperty(reader.GetName(i));
                // A NULL column leaves the property at the value the constructor gave it.
                if (property is null || !property.CanWrite || reader.IsDBNull(i)) continue;
                property.SetValue(entity, FromDbValue(reader.GetValue(i), property.PropertyType));
            }
            results.Add(entity);
        }
        return results;
    }

    public static int ExecuteCount(this SqliteConnection connection, string table)
    {
        using SqliteCommand command = CreateCommand(connection, $"SELECT COUNT(*) FROM {table}", null);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, object parameters)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        if (parameters is null) return command;
        foreach (PropertyInfo property in parameters.GetType().GetProperties())
        {
            // Only properties named in the SQL are bound, so one entity can serve statements that
            // use different subsets of its fields.
            if (!sql.Contains("@" + property.Name)) continue;
            command.Parameters.AddWithValue("@" + property.Name, ToDbValue(property.GetValue(parameters)));
        }
        return command;
    }

    private static object ToDbValue(object value)
    {
        switch (value)
        {
            case null:
                return DBNull.Value;
            case ushort[] shorts:
                // Each value takes two bytes in machine byte order, so three values give a
                // six-byte blob.
                byte[] bytes = new byte[shorts.Length * sizeof(ushort)];
                Buffer.BlockCopy(shorts, 0, bytes, 0, bytes.Length);
                return bytes;
            // Each point takes eight bytes, X then Y, little-endian as BinaryWriter writes them;
            // two points make a 16-byte blob.
            case FastVec2i[] points:
                return ToBlob(writer =>
                {
                    foreach (FastVec2i point in points)
                    {
                        writer.Write(point.X);
                        writer.Write(point.Y);
                    }
                });
            case FastVec2f vector:
                return ToBlob(writer =>
                {
                    writer.Write(vector.X);
                    writer.Write(vector.Y);
                });
            default:
                return value;
        }
    }

    private static object FromDbValue(object value, Type type)
    {
        if (value is not byte[] bytes)
        {
            // Values that are not blobs are converted to the property type, for example an SQLite
            // INTEGER read as a long into an int property.
            return Convert.ChangeType(value, type);
        }
        if (type == typeof(ushort[]))
        {
            ushort[] shorts = new ushort[bytes.Length / sizeof(ushort)];
            Buffer.BlockCopy(bytes, 0, shorts, 0, bytes.Length);
            return shorts;
        }

        using BinaryReader reader = new(new MemoryStream(bytes));
        // Blobs that are not ushort arrays are read with BinaryReader, mirroring the BinaryWriter
        // layout used in ToDbValue.
        if (type == typeof(FastVec2f))
        {
            return new FastVec2f(reader.ReadSingle(), reader.ReadSingle());
        }
        // Any other target type is read as a point array: a 24-byte blob gives three points, and
        // leftover bytes are not read.
        FastVec2i[] points = new FastVec2i[bytes.Length / (2 * sizeof(int))];
        for (int i = 0; i < points.Length; i++)
        {
            points[i] = new FastVec2i(reader.ReadInt32(), reader.ReadInt32());
        }
        return points;
    }

    private static byte[] ToBlob(Action<BinaryWriter> write)
    {
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream))
        {
            // The writer is disposed before ToArray, so everything written has been flushed into
            // the stream.
            write(writer);
        }
        return stream.ToArray();
    }
}
