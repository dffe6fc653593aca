namespace Syvanex.Autologon.Server.Pages.Shared;

/// <summary>
/// State for the shared pager partial: the current 1-based page, the page size, the total row
/// count, the list's filter values carried into each page link, and the id of the filter form the
/// page-size selector submits.
/// </summary>
public sealed class PagerModel
{
    /// <summary>The page sizes a list offers; any other requested size falls back to the list's default.</summary>
    public static readonly int[] PageSizes = { 20, 50, 100 };

    public int Page { get; init; } = 1;
    public int Size { get; init; }
    public int TotalCount { get; init; }
    public string? FormId { get; init; }
    public IDictionary<string, string?> RouteValues { get; init; } = new Dictionary<string, string?>();

    /// <summary>Keeps a requested page number within 1..lastPage.</summary>
    public static int Clamp(int page, int lastPage) => Math.Min(Math.Max(1, page), Math.Max(1, lastPage));
}
