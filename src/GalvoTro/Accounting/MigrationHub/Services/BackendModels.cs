namespace GalvoTro.Accounting.MigrationHub.Services;

/// <summary>A company shown in the company picker.</summary>
public sealed record CompanyOption(int Id, string Code, string Name, string LegalName, bool IsActive, string SetupStatus);

/// <summary>Result of signing in to the backend.</summary>
public sealed record AuthResult(bool Success, string? Message = null);
