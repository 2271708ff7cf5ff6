// Stand-in for the CMS host's plug-in SDK (not the real one): table declarations, queries and rows.
using System.Globalization;

namespace NorreRo.Plugin.Abstractions;

public interface IDataBuilder
{
    void Table(string name, Action<ITableBuilder> columns);
}

public interface ITableBuilder
{
    ITableBuilder Int(string name, bool required, string? defaultValue);
    ITableBuilder Text(string name, bool required, bool unique, string? defaultValue);
    ITableBuilder Bool(string name, bool required, string? defaultValue);
    ITableBuilder Timestamp(string name, bool required);
    ITableBuilder Index(string[] columns);
}

public interface IPluginData
{
    IDataTable Table(string name);
}

public interface IDataTable
{
    Task<DataRow?> GetAsync(long id, CancellationToken ct);
    Task<DataRow?> FindByAsync(string column, string value, CancellationToken ct);
    Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery query, CancellationToken ct);
    Task<long> CountAsync(DataQuery? query = null, CancellationToken ct = default);
    Task<long> InsertAsync(IReadOnlyDictionary<string, object?> values, CancellationToken ct);
    Task UpdateAsync(long id, IReadOnlyDictionary<string, object?> values, CancellationToken ct);
    Task UpdateWhereAsync(DataQuery query, IReadOnlyDictionary<string, object?> values, CancellationToken ct);
    Task DeleteAsync(long id, CancellationToken ct);
    Task DeleteWhereAsync(DataQuery query, CancellationToken ct);
    /// <summary>Adds one to the named counter row, creating it, and returns the new value.</summary>
    Task<long> NextNumberAsync(string name, string keyColumn, string valueColumn, CancellationToken ct);
}

/// <summary>An immutable query: equality filters, one ordering and a page. Rows come in id order unless ordered.</summary>
public sealed record DataQuery
{
    public static readonly DataQuery Everything = new();

    public IReadOnlyList<KeyValuePair<string, object?>> Filters { get; private init; } = [];
    public string? Order { get; private init; }
    public bool Descending { get; private init; }
    public int PageIndex { get; private init; }
    public int PageSize { get; private init; }

    public DataQuery Eq(string column, object? value) => this with { Filters = [.. Filters, new(column, value)] };

    public DataQuery OrderBy(string column, bool descending) => this with { Order = column, Descending = descending };

    /// <summary>Index 0 is the first page.</summary>
    public DataQuery Page(int index, int size) => this with { PageIndex = index, PageSize = size };
}

/// <summary>One stored row: its id and its column values.</summary>
public sealed class DataRow(long id, IReadOnlyDictionary<string, object?> values)
{
    public long Id { get; } = id;

    public IReadOnlyDictionary<string, object?> Values { get; } = values;

    public long Int(string column) => Values.GetValueOrDefault(column) is { } v ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0;

    public string Text(string column) => Convert.ToString(Values.GetValueOrDefault(column), CultureInfo.InvariantCulture) ?? "";

    public bool Bool(string column) => Values.GetValueOrDefault(column) is { } v && Convert.ToBoolean(v, CultureInfo.InvariantCulture);

    public DateTime? Timestamp(string column) => Values.GetValueOrDefault(column) as DateTime?;
}
