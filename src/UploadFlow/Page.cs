namespace UploadFlow;

/// <summary>
/// Página de resultados.
/// </summary>
public sealed record Page<T>(
    List<T> Data,
    int TotalCount,
    int CurrentPage,
    int PageSize
);
