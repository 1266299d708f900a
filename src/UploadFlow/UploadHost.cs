using System.Text.Json;

namespace UploadFlow;

/// <summary>
/// One company as the host chooser lists it.
/// </summary>
public sealed record UploadCompany(int Id, string Name, string Code, bool IsActive, string? Note = null);

/// <summary>
/// One upload file handed to a mounted workflow by the host that opened it.
/// </summary>
public sealed record UploadSourceFile(
    string Title,
    string Name,
    byte[] Content,
    string? Format = null,
    string? DefaultType = null);

/// <summary>
/// What the host's decoder made of an uploaded file: its content, or why it was refused.
/// </summary>
public sealed record DecodedUpload(byte[] Content, string? Error);

/// <summary>
/// One reply off the host channel.
/// </summary>
public sealed record UploadReply(bool Ok, string? Message, JsonElement? Data);

/// <summary>
/// What a host provides to the upload workflows: the operator's companies and the
/// company choice, authenticated requests and file posts to the server, and optional
/// downloads, source files and routes.
/// </summary>
public interface IUploadHost
{
    /// <summary>The company this host works within; <c>null</c> when none is set.</summary>
    int? CompanyId { get; }

    /// <summary>Whether the host owns the company choice. Defaults to <c>true</c>.</summary>
    bool ChoosesCompany => true;

    /// <summary>The operator's companies, for the host-owned choice. <c>Message</c> is
    /// set when they could not be loaded.</summary>
    Task<(List<UploadCompany> Companies, string? Message)> CompaniesAsync(CancellationToken ct = default);

    /// <summary>Persist the host-owned company choice. A failure is surfaced.</summary>
    Task<string?> SelectCompanyAsync(UploadCompany company, CancellationToken ct = default);

    /// <summary>Send to the server with the operator's token.</summary>
    Task<UploadReply> SendAsync(string method, string path, object? body = null, CancellationToken ct = default);

    /// <summary>Post one file to the server with the operator's token, along with the
    /// given fields.</summary>
    Task<UploadReply> PostFileAsync(
        string path,
        string fileName,
        byte[] content,
        IReadOnlyDictionary<string, string> fields,
        CancellationToken ct = default);

    /// <summary>Decode an uploaded file; a body that is not what its name says is refused
    /// with the reason in <c>Error</c>.</summary>
    DecodedUpload DecodeUpload(string name, byte[] content);

    /// <summary>Whether a download is possible at all. Defaults to <c>false</c>.</summary>
    bool CanDownload => false;

    /// <summary>Download through the host. Returns whether it could; the default
    /// answers <c>false</c>.</summary>
    Task<bool> DownloadAsync(string path, string fileName) => Task.FromResult(false);

    /// <summary>Source files the host handed over. Empty by default.</summary>
    IReadOnlyList<UploadSourceFile> SourceFiles => Array.Empty<UploadSourceFile>();

    /// <summary>Where the migration wizard runs, as an HREF; <c>null</c> by default.</summary>
    string? MigrationWizardHref => null;

    /// <summary>A host route that shows the results for the given destination;
    /// <c>null</c> by default.</summary>
    string? ResultsHref(string destination) => null;
}
