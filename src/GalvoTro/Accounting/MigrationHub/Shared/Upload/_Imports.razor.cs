/*
 * Declares a public class whose protected Execute method has an empty body.
 */
using Microsoft.AspNetCore.Components;
using UploadFlow;

namespace GalvoTro.Accounting.MigrationHub.Shared.Upload;

public class _Imports
{
    protected void Execute()
    {
    }
}
