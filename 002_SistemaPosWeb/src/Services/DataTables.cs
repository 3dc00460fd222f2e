/*
 * Reads the sort column, sort direction, page number and a fixed list of filter parameters from
 * the query string, and builds links back to the same path that keep those filters. A page passes
 * an unsorted query to Order, then passes both queries to LoadAsync or LoadInMemory. Those calls
 * set TotalCount, clamp PageNumber and return one page of PageSize rows. The record and page-range
 * properties are only meaningful after one of them has run. TableColumn pairs a header key and
 * label with this state.
 */
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
namespace SistemaPos.Web.Services;

/// <summary>Estado de ordenación y paginación server-side de la tabla.</summary>
public sealed class TableState
{
    public const int PageSize = 10;
    private readonly Dictionary<string, string> filters = new(StringComparer.OrdinalIgnoreCase);
    private readonly string path;
    public string Sort { get; }
    public bool Desc { get; }
    public int PageNumber { get; private set; }
    public int TotalCount { get; private set; }
    public int PageCount => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
    public int FirstRecord => TotalCount == 0 ? 0 : (PageNumber - 1) * PageSize + 1;
    /// <summary>
    /// The multiplication is done in long so that a very large PageNumber cannot overflow before it
    /// is compared with TotalCount.
    /// </summary>
    public int LastRecord => (int)Math.Min(PageNumber * (long)PageSize, TotalCount);
    /// <summary>
    /// Shows up to five page links around the current page. With page 7 of 20, this gives 9 and
    /// FirstPage gives 5. With page 20 of 20, this gives 20 and FirstPage gives 16.
    /// </summary>
    public int LastPage => Math.Min(PageCount, Math.Max(1, PageNumber - 2) + 4);
    public int FirstPage => Math.Max(1, LastPage - 4);

    public TableState(HttpRequest request, string defaultSort, string[] columns, bool defaultDescending = false)
    {
        path = (request.PathBase.Add(request.Path).Value) ?? "/";
        string[] keep = ["Search", "Mode", "ProductId", "LowStock", "CategoryId", "Status", "SupplierId", "CreditPayment", "Kind", "Source", "DateFrom", "DateTo", "Tipo", "Desde", "Hasta"];
        foreach (var key in keep)
            if (request.Query.TryGetValue(key, out var value)) filters[key] = value.ToString();
        var sort = request.Query["Sort"].ToString();
        // Only a sort key listed in columns is accepted; anything else falls back to the default.
        Sort = columns.Contains(sort) ? sort : defaultSort;
        Desc = bool.TryParse(request.Query["Desc"], out var d) ? d : defaultDescending;
        // Zero or negative pages become 1 here; the upper bound is applied once the count is
        // known.
        PageNumber = int.TryParse(request.Query["PageNumber"], out var p) ? Math.Max(1, p) : 1;
    }
    public string AriaSort(string key) => Sort != key ? "none" : Desc ? "descending" : "ascending";
    public string SortIcon(string key) => Sort != key ? "↕" : Desc ? "↓" : "↑";
    /// <summary>
    /// Clicking the column already sorted ascending switches it to descending. Every other click
    /// sorts ascending, and every sort link returns to page 1.
    /// </summary>
    public string SortUrl(string key) => Url(1, key, Sort == key && !Desc);
    public string PageUrl(int page) => Url(page, Sort, Desc);
    private string Url(int page, string sort, bool desc)
    {
        // Copies the filters so each link gets its own values, without changing the stored ones.
        var values = new Dictionary<string, string>(filters, StringComparer.OrdinalIgnoreCase)
        {
            ["Sort"] = sort,
            ["Desc"] = desc.ToString().ToLowerInvariant(),
            ["PageNumber"] = page.ToString()
        };
        return QueryHelpers.AddQueryString(path, values);
    }

    public IOrderedQueryable<T> Order<T, TKey>(IQueryable<T> query, Expression<Func<T, TKey>> key) =>
        Desc ? query.OrderByDescending(key) : query.OrderBy(key);

    public async Task<List<T>> LoadAsync<T>(IQueryable<T> query, IOrderedQueryable<T> ordered)
    {
        TotalCount = await query.CountAsync();
        // The clamp comes after the count, so a page past the end shows the last page. Because
        // PageCount is at least 1, an empty result stays on page 1.
        PageNumber = Math.Clamp(PageNumber, 1, PageCount);
        return await ordered.Skip((PageNumber - 1) * PageSize).Take(PageSize).ToListAsync();
    }

    /// <summary>Pagina un resultado ya calculado (o con ordenación que EF no traduce, como por texto derivado de lista).</summary>
    public List<T> LoadInMemory<T>(IReadOnlyCollection<T> query, IOrderedEnumerable<T> ordered)
    {
        TotalCount = query.Count;
        PageNumber = Math.Clamp(PageNumber, 1, PageCount);
        return ordered.Skip((PageNumber - 1) * PageSize).Take(PageSize).ToList();
    }
}

/// <summary>Cabecera ordenable enlazada al estado de la tabla.</summary>
public sealed record TableColumn(TableState Table, string Key, string Label, bool Numeric = false);
