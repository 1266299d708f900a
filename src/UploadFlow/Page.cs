namespace UploadFlow;

/// <summary>
/// One page of results.
/// </summary>
public sealed record Page<T>(
    List<T> Data,
    int TotalCount,
    int CurrentPage,
    int PageSize
);
