using System;
using System.Collections.Generic;

namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// A small, index-keyed table of SNMP varbinds - the shape that walks, bulk walks
/// and "interface-like" lookups all produce. Grouping the flat varbind list by
/// instance happens once here rather than in every caller.
/// </summary>
/// <remarks>
/// Keys are the dotted numeric index *relative to* a known base OID - e.g. walking
/// ifDescr (.1.3.6.1.2.1.2.2.1.2) gives keys like "1", "2", "3"; multi-level tables
/// give keys like "1.102", "1.120.3", which is why <see cref="Get"/> takes the leaf
/// OID rather than assuming a fixed index depth.
/// </remarks>
public sealed class SnmpTable
{
    /// <summary>
    /// Ordinal comparison means keys match only on exact characters, so "1.02" and "1.2" are
    /// distinct rows; callers must build the index text the same way on Add and on Get.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, SnmpVarBind>> _rows =
        new(StringComparer.Ordinal);

    /// <summary>All known row indexes, in the order first seen by <see cref="Add"/>.</summary>
    public List<string> Indexes { get; } = new List<string>();

    /// <summary>Number of distinct rows.</summary>
    public int RowCount => Indexes.Count;

    /// <summary>Adds a single varbind at a given row index and leaf column.</summary>
    public void Add(string columnOid, string index, SnmpVarBind varBind)
    {
        // A row is created on the first cell seen for its index, which is what fixes that index's
        // position in Indexes; later cells for the same index never reorder it.
        if (!_rows.TryGetValue(index, out var row))
        {
            row = new Dictionary<string, SnmpVarBind>(StringComparer.Ordinal);
            _rows[index] = row;
            Indexes.Add(index);
        }
        // A repeated column for the same index overwrites the earlier varbind, so the last value
        // added wins and the row never holds duplicates.
        row[columnOid] = varBind;
    }

    /// <summary>The varbind for a given row index and leaf OID, or null if there is no such cell.</summary>
    public SnmpVarBind? Get(string index, string columnOid) =>
        _rows.TryGetValue(index, out var row) && row.TryGetValue(columnOid, out var v) ? v : null;

    /// <summary>All cells in a given row, keyed by their leaf OID; null if the row doesn't exist.</summary>
    public IReadOnlyDictionary<string, SnmpVarBind>? Row(string index) =>
        _rows.TryGetValue(index, out var row) ? row : null;

    /// <summary>Enumerates rows in insertion order, each as its index plus its cells.</summary>
    public IEnumerable<(string Index, IReadOnlyDictionary<string, SnmpVarBind> Cells)> Rows()
    {
        // Iterating Indexes rather than the dictionary keeps insertion order; every entry in
        // Indexes has a matching row, so the indexer here cannot miss.
        foreach (var index in Indexes)
            yield return (index, _rows[index]);
    }
}
