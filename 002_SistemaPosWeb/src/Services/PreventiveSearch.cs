using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

/// <summary>Filters of the preorder list: a state, and a text that matches the order number, the customer or the seller.</summary>
public static class PreventiveSearch
{
    public static IQueryable<PreventiveOrder> Apply(IQueryable<PreventiveOrder> query, string? search, string? status)
    {
        if (!string.IsNullOrWhiteSpace(status)) query = query.Where(x => x.Status == status);
        var text = (search ?? "").Trim().TrimStart('#');
        if (text.Length == 0) return query;
        var number = int.TryParse(text, out var id) ? id : (int?)null;
        return query.Where(x => x.Id == number || (x.CustomerName ?? "").Contains(text) || x.UserKey.Contains(text));
    }
}
