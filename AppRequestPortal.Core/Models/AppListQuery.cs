namespace AppRequestPortal.Core.Models;

/// <summary>
/// Search, filter, sort and paging of the app list.
/// </summary>
public class AppListQuery
{
    public string? Search { get; set; }
    public string? Category { get; set; }
    public string? Platform { get; set; }
    public string? SortBy { get; set; }
    public bool SortDescending { get; set; }
    public bool IncludeHidden { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 24;
}
