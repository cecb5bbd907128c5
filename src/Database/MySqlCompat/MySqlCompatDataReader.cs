/*
 * Wraps a MySqlConnector reader behind the DbDataReader contract, so code written against SQLite
 * readers can consume MariaDB results unchanged. Navigation, metadata and null checks pass
 * straight to the inner reader. Every value and typed getter instead reads the raw object from the
 * inner reader and routes it through SqliteValue. Disposal releases the inner reader.
 */
using System.Collections;
using System.Data.Common;
using MySqlConnector;

namespace BillingApp.Database.MySqlCompat;

/// <summary>
/// Reads MariaDB rows the way the repositories read SQLite ones: values come back in SQLite's shapes
/// (integer, real, text, blob) and the typed getters convert as SQLite does, so a date column reads
/// with GetString and a decimal one with GetDouble.
/// </summary>
public sealed class MySqlCompatDataReader : DbDataReader
{
    /// <summary>
    /// The wrapped reader; this class owns it and disposes it in Dispose(true).
    /// </summary>
    private readonly MySqlDataReader _inner;

    internal MySqlCompatDataReader(MySqlDataReader inner) => _inner = inner;

    public override int Depth => _inner.Depth;
    public override int FieldCount => _inner.FieldCount;
    public override bool HasRows => _inner.HasRows;
    public override bool IsClosed => _inner.IsClosed;
    public override int RecordsAffected => _inner.RecordsAffected;

    /// <summary>
    /// Both indexers go through GetValue, so they return converted values rather than the inner
    /// reader's raw ones.
    /// </summary>
    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool Read() => _inner.Read();
    public override Task<bool> ReadAsync(CancellationToken cancellationToken) => _inner.ReadAsync(cancellationToken);
    public override bool NextResult() => _inner.NextResult();
    public override Task<bool> NextResultAsync(CancellationToken cancellationToken) => _inner.NextResultAsync(cancellationToken);

    public override string GetName(int ordinal) => _inner.GetName(ordinal);
    public override int GetOrdinal(string name) => _inner.GetOrdinal(name);
    public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);
    /// <summary>
    /// The type reported for a column is also mapped through SqliteValue rather than taken directly
    /// from MariaDB.
    /// </summary>
    public override Type GetFieldType(int ordinal) => SqliteValue.NormalizeType(_inner.GetFieldType(ordinal));
    public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);

    public override object GetValue(int ordinal) => SqliteValue.Normalize(_inner.GetValue(ordinal))!;

    public override int GetValues(object[] values)
    {
        // Copies only as many values as both the array and the row allow: a 3-slot array on a
        // 5-column row fills 3 slots and returns 3.
        var count = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < count; i++) values[i] = GetValue(i);
        return count;
    }

    /// <summary>
    /// Booleans follow the integer conversion, so any nonzero value reads as true.
    /// </summary>
    public override bool GetBoolean(int ordinal) => SqliteValue.ToInt64(_inner.GetValue(ordinal)) != 0;
    public override byte GetByte(int ordinal) => (byte)SqliteValue.ToInt64(_inner.GetValue(ordinal));
    public override short GetInt16(int ordinal) => (short)SqliteValue.ToInt64(_inner.GetValue(ordinal));
    public override int GetInt32(int ordinal) => (int)SqliteValue.ToInt64(_inner.GetValue(ordinal));
    public override long GetInt64(int ordinal) => SqliteValue.ToInt64(_inner.GetValue(ordinal));
    public override float GetFloat(int ordinal) => (float)SqliteValue.ToDouble(_inner.GetValue(ordinal));
    public override double GetDouble(int ordinal) => SqliteValue.ToDouble(_inner.GetValue(ordinal));
    public override decimal GetDecimal(int ordinal) => SqliteValue.ToDecimal(_inner.GetValue(ordinal));
    public override string GetString(int ordinal) => SqliteValue.ToText(_inner.GetValue(ordinal));
    /// <summary>
    /// GetChar and GetGuid both work from the converted text, taking its first character or parsing
    /// it as a GUID.
    /// </summary>
    public override char GetChar(int ordinal) => GetString(ordinal)[0];
    public override DateTime GetDateTime(int ordinal) => SqliteValue.ToDateTime(_inner.GetValue(ordinal));
    public override Guid GetGuid(int ordinal) => Guid.Parse(GetString(ordinal));

    /// <summary>
    /// Byte and character streaming bypass the conversion and read straight from the inner reader.
    /// </summary>
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) =>
        _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) =>
        _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);

    public override IEnumerator GetEnumerator() => new DbEnumerator(this);

    public override void Close() => _inner.Close();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}
