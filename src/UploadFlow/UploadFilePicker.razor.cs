using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace UploadFlow;

/// <summary>One source file at a time.
///
/// The name, size and kind are checked before anything is read, and the content is handed to the
/// host to decode.</summary>
public class UploadFilePicker : ComponentBase
{
    private const int MaxMegabytes = 50;
    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes. The long suffix keeps the product in long arithmetic.
    /// </summary>
    private const long MaxBytes = MaxMegabytes * 1024L * 1024L;

    private string? error;
    private bool reading;
    // Bumped after each pick so the same file, or the same browse, reads as a fresh event.
    private int key;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (error is not null)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "upl-alert bad");
            __builder.AddAttribute(2, "role", "alert");
            __builder.AddContent(3, error);
            __builder.CloseElement();
        }

        __builder.OpenElement(4, "label");
        __builder.AddAttribute(5, "class", "upl-drop");
        __builder.OpenComponent<InputFile>(6);
        __builder.AddComponentParameter(7, "accept", ".csv,.xlsx");
        __builder.AddComponentParameter(8, "disabled", Disabled);
        __builder.AddComponentParameter(9, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ReadAsync));
        __builder.AddComponentParameter(10, "aria-label", "Choose a CSV or Excel file");
        // A new key value makes Blazor discard this InputFile and build a fresh one, with no file
        // selected.
        __builder.SetKey(key);
        __builder.CloseComponent();
        __builder.AddMarkupContent(11, "\r\n    ");
        __builder.AddMarkupContent(12, "<span class=\"upl-drop-icon\" aria-hidden=\"true\">⇪</span>\r\n    ");
        __builder.OpenElement(13, "strong");
        __builder.AddContent(14, reading ? "Reading the file…" : "Drop your file here, or click to choose");
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n    ");
        __builder.OpenElement(16, "small");
        __builder.AddContent(17, "Excel (.xlsx) or CSV, up to ");
        __builder.AddContent(18, MaxMegabytes);
        __builder.AddContent(19, " MB and 3,00,000 rows a sheet. Your own export works as it is: no template needed.");
        __builder.CloseElement();
        __builder.CloseElement();

        if (ShowSourceFiles && Host.SourceFiles.Count > 0)
        {
            __builder.AddMarkupContent(20, "<h4 class=\"upl-sub\">Or use what the app already read</h4>\r\n    ");
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "upl-cards");
            foreach (var f in Host.SourceFiles)
            {
                __builder.OpenElement(23, "button");
                __builder.AddAttribute(24, "type", "button");
                __builder.AddAttribute(25, "class", "upl-choice");
                __builder.AddAttribute(26, "disabled", Disabled);
                __builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnPicked.InvokeAsync(f)));
                __builder.OpenElement(28, "strong");
                __builder.AddContent(29, f.Title);
                __builder.CloseElement();
                __builder.AddMarkupContent(30, "\r\n                ");
                __builder.OpenElement(31, "small");
                __builder.AddContent(32, f.Name);
                __builder.AddMarkupContent(33, " · ");
                // Content length divided by 1024, rounded up and never below 1. For example, 1,500
                // → 2 KB and 0 → 1 KB.
                __builder.AddContent(34, Math.Max(1, (int)Math.Ceiling(f.Content.Length / 1024d)).ToString("N0"));
                __builder.AddContent(35, " KB");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
    }

    /// <summary>What the page reads from.</summary>
    [Parameter, EditorRequired] public IUploadHost Host { get; set; } = default!;

    /// <summary>Called with a decoded file: from the picker, or one the host has already read.</summary>
    [Parameter] public EventCallback<UploadSourceFile> OnPicked { get; set; }

    [Parameter] public bool Disabled { get; set; }

    /// <summary>Whether files the host already decoded are offered alongside the picker.</summary>
    [Parameter] public bool ShowSourceFiles { get; set; }

    private async Task ReadAsync(InputFileChangeEventArgs e)
    {
        var file = e.File;
        // Nothing was chosen, so return before the key changes and leave the input as it is.
        if (file is null)
        {
            return;
        }

        // Named before reading, because the size and the extension are what can still be refused.
        // The body is never judged: only a decoder can say what kind of content it really holds.
        string? refusal = null;
        // The checks run in order, and only the first refusal is reported. Zero and negative sizes
        // both count as empty.
        if (file.Size <= 0)
        {
            refusal = $"{file.Name} is empty, so there is nothing to read.";
        }
        else if (file.Size > MaxBytes)
        {
            refusal = $"{file.Name} is larger than {MaxMegabytes} MB.";
        }
        else if (Path.GetExtension(file.Name).ToLowerInvariant() is not (".csv" or ".xlsx"))
        {
            refusal = $"{file.Name} is not a CSV or Excel file (.xlsx).";
        }

        // Assigned even when null, so a file that passes clears the message left by an earlier
        // one.
        error = refusal;
        if (refusal is null)
        {
            reading = true;
            // Rendered before the copy is awaited, so the "Reading the file…" text shows while it
            // runs.
            StateHasChanged();

            try
            {
                // Without this limit, the stream's default allowance of 512,000 bytes would throw
                // for most files the size check accepts.
                await using var source = file.OpenReadStream(MaxBytes);
                // The whole file, up to 52,428,800 bytes, is held in memory because the decoder
                // takes a byte array.
                using var copy = new MemoryStream();
                await source.CopyToAsync(copy);

                var decoded = Host.DecodeUpload(file.Name, copy.ToArray());
                // The decoder's verdict replaces any earlier message; a null clears it.
                error = decoded.Error;
                if (decoded.Error is null)
                {
                    await OnPicked.InvokeAsync(new UploadSourceFile($"Upload: {file.Name}", file.Name, decoded.Content));
                }
            }
            catch (Exception ex)
            {
                // Any failure is shown instead of thrown, including one raised by OnPicked, and
                // the reading state is still reset below.
                error = $"Could not read the file: {ex.Message}";
            }

            reading = false;
            StateHasChanged();
        }

        // Drops the chosen file, so picking the same one again reads as a change and fires again.
        key++;
        StateHasChanged();
    }
}
