// Stand-in for the CMS host's database (not the real host): every table is held in memory and a
// restart starts empty. Columns are typed from the plug-in's declarations, which also give their
// defaults; a unique column refuses a second row with the same value.
using System.Globalization;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Host;

public sealed class MemoryData : IDataBuilder, IPluginData
{
    private readonly Dictionary<string, MemoryTable> _tables = new(StringComparer.Ordinal);

    public void Table(string name, Action<ITableBuilder> columns)
    {
        var table = new MemoryTable();
        columns(table);
        _tables[name] = table;
    }

    public IDataTable Table(string name) =>
        _tables.TryGetValue(name, out var t) ? t : throw new InvalidOperationException($"No table '{name}' was declared.");
}

public sealed class MemoryTable : ITableBuilder, IDataTable
{
    private enum Kind { Int, Text, Bool, Timestamp }

    private sealed record Column(Kind Kind, bool Unique, string? Default);

    private readonly Dictionary<string, Column> _columns = new(StringComparer.Ordinal);
    private readonly SortedDictionary<long, Dictionary<string, object?>> _rows = [];
    private long _lastId;

    public ITableBuilder Int(string name, bool required, string? defaultValue) => Add(name, new(Kind.Int, false, defaultValue));
    public ITableBuilder Text(string name, bool required, bool unique, string? defaultValue) => Add(name, new(Kind.Text, unique, defaultValue));
    public ITableBuilder Bool(string name, bool required, string? defaultValue) => Add(name, new(Kind.Bool, false, defaultValue));
    public ITableBuilder Timestamp(string name, bool required) => Add(name, new(Kind.Timestamp, false, null));
    public ITableBuilder Index(string[] columns) => this;

    private MemoryTable Add(string name, Column column)
    {
        _columns[name] = column;
        return this;
    }

    /// <summary>A value as the column's type stores it: long, string, bool or a UTC DateTime.</summary>
    private object? Typed(string column, object? value)
    {
        if (value is null || !_columns.TryGetValue(column, out var c)) return value;
        var inv = CultureInfo.InvariantCulture;
        return c.Kind switch
        {
            Kind.Int => value is bool b ? (b ? 1L : 0L) : Convert.ToInt64(value, inv),
            Kind.Bool => value switch { bool b => b, string s => s is "1" or "true" or "True", _ => Convert.ToInt64(value, inv) != 0 },
            Kind.Timestamp => value is DateTime d ? d.ToUniversalTime() : DateTime.Parse(Convert.ToString(value, inv)!, inv, DateTimeStyles.RoundtripKind).ToUniversalTime(),
            _ => Convert.ToString(value, inv),
        };
    }

    private bool Matches(Dictionary<string, object?> row, DataQuery q) =>
        q.Filters.All(f => Equals(row.GetValueOrDefault(f.Key), Typed(f.Key, f.Value)));

    private DataRow Row(long id) => new(id, new Dictionary<string, object?>(_rows[id]));

    private List<long> Ids(DataQuery q) => _rows.Where(r => Matches(r.Value, q)).Select(r => r.Key).ToList();

    private void CheckUnique(long id, Dictionary<string, object?> row)
    {
        foreach (var (name, c) in _columns.Where(c => c.Value.Unique))
            if (row.GetValueOrDefault(name) is { } v && _rows.Any(r => r.Key != id && Equals(r.Value.GetValueOrDefault(name), v)))
                throw new InvalidOperationException($"The value '{v}' of '{name}' is taken.");
    }

    private void Write(long id, Dictionary<string, object?> row, IReadOnlyDictionary<string, object?> values)
    {
        foreach (var (k, v) in values) row[k] = Typed(k, v);
        CheckUnique(id, row);
        _rows[id] = row;
    }

    public Task<DataRow?> GetAsync(long id, CancellationToken ct)
    {
        lock (_rows) return Task.FromResult(_rows.ContainsKey(id) ? Row(id) : null);
    }

    public Task<DataRow?> FindByAsync(string column, string value, CancellationToken ct)
    {
        lock (_rows) return Task.FromResult(Ids(DataQuery.Everything.Eq(column, value)).Select(Row).FirstOrDefault());
    }

    public Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct)
    {
        lock (_rows)
        {
            IEnumerable<long> ids = Ids(query);
            if (query.Order is { } col)
            {
                var key = (long id) => _rows[id].GetValueOrDefault(col);
                ids = query.Descending ? ids.OrderByDescending(key, Comparer<object?>.Default) : ids.OrderBy(key, Comparer<object?>.Default);
            }
            if (query.PageSize > 0) ids = ids.Skip(query.PageIndex * query.PageSize).Take(query.PageSize);
            return Task.FromResult<IReadOnlyList<DataRow>>(ids.Select(Row).ToList());
        }
    }

    public Task<long> CountAsync(DataQuery? query = null, CancellationToken ct = default)
    {
        lock (_rows) return Task.FromResult((long)Ids(query ?? DataQuery.Everything).Count);
    }

    public Task<long> InsertAsync(IReadOnlyDictionary<string, object?> values, CancellationToken ct)
    {
        lock (_rows) return Task.FromResult(Insert(values));
    }

    private long Insert(IReadOnlyDictionary<string, object?> values)
    {
        var row = _columns.ToDictionary(c => c.Key, c => Typed(c.Key, c.Value.Default));
        Write(_lastId + 1, row, values);
        return ++_lastId;
    }

    public Task UpdateAsync(long id, IReadOnlyDictionary<string, object?> values, CancellationToken ct)
    {
        lock (_rows)
            if (_rows.TryGetValue(id, out var row)) Write(id, new(row), values);
        return Task.CompletedTask;
    }

    public Task UpdateWhereAsync(DataQuery query, IReadOnlyDictionary<string, object?> values, CancellationToken ct)
    {
        lock (_rows)
            foreach (var id in Ids(query)) Write(id, new(_rows[id]), values);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(long id, CancellationToken ct)
    {
        lock (_rows) _rows.Remove(id);
        return Task.CompletedTask;
    }

    public Task DeleteWhereAsync(DataQuery query, CancellationToken ct)
    {
        lock (_rows)
            foreach (var id in Ids(query)) _rows.Remove(id);
        return Task.CompletedTask;
    }

    public Task<long> NextNumberAsync(string name, string keyColumn, string valueColumn, CancellationToken ct)
    {
        lock (_rows)
        {
            var ids = Ids(DataQuery.Everything.Eq(keyColumn, name));
            if (ids.Count == 0)
            {
                Insert(new Dictionary<string, object?> { [keyColumn] = name, [valueColumn] = 1L });
                return Task.FromResult(1L);
            }
            var next = Row(ids[0]).Int(valueColumn) + 1;
            Write(ids[0], new(_rows[ids[0]]), new Dictionary<string, object?> { [valueColumn] = next });
            return Task.FromResult(next);
        }
    }
}
