/*
 * Renders the sign-in form by building the render tree by hand, with the username and password
 * inputs bound to private fields. Submitting the form runs SubmitAsync, which passes both fields
 * to AuthService.LoginAsync. On failure it shows the returned message, and on success it navigates
 * to /home. OnInitialized skips the page entirely for a user who is already signed in. The _busy
 * flag links the submit handler and rendering: while the login call is pending it disables every
 * input and button and swaps the submit label for a spinner.
 */
using GalvoTro.Accounting.MigrationHub.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace GalvoTro.Accounting.MigrationHub.Components.Pages;

[Route("/signin")]
public class SignIn : ComponentBase
{
    [Inject]
    private NavigationManager Nav { get; set; } = null!;
    [Inject]
    private AuthService Auth { get; set; } = null!;

    private string _username = "";
    private string _password = "";
    private bool _busy;
    private bool _show;
    private string? _error;
    /// <summary>
    /// The username must contain a non-whitespace character, so "  " fails, while the password only
    /// needs a nonzero length, so a password of spaces passes.
    /// </summary>
    private bool CanSubmit => _username.Trim().Length > 0 && _password.Length > 0;

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can match frames across
    /// renders. The conditional alert (46–49) and the two button labels (54–56) each keep their own
    /// numbers, so keep them unique and stable when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "signin");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "signin-card");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "signin-head");
        builder.OpenComponent<BrandMark>(6);
        builder.AddComponentParameter(7, "Size", 56);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n            ");
        builder.AddMarkupContent(9, "<h1>Sign in</h1>\r\n            ");
        builder.AddMarkupContent(10, "<p>Use your Norbeza account to unlock the migration tools.</p>");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n\r\n        ");

        builder.OpenElement(12, "form");
        // Prevent-default on submit stops the browser from posting the page, so SubmitAsync
        // handles the submission instead.
        builder.AddAttribute(13, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
        builder.AddEventPreventDefaultAttribute(14, "onsubmit", true);
        builder.AddAttribute(15, "class", "form");

        builder.OpenElement(16, "label");
        builder.AddAttribute(17, "class", "field");
        builder.AddMarkupContent(18, "<span>Username or email</span>\r\n                ");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "class", "input");
        builder.AddAttribute(21, "autocomplete", "username");
        builder.AddAttribute(22, "autofocus");
        builder.AddAttribute(23, "disabled", _busy);
        // FormatValue, the oninput binder and SetUpdatesAttributeName together form a two-way
        // binding. Each keystroke writes the input's text into _username, and the renderer treats
        // "value" as already updated by the browser.
        builder.AddAttribute(24, "value", BindConverter.FormatValue(_username));
        builder.AddAttribute(25, "oninput", EventCallback.Factory.CreateBinder(this, value => _username = value, _username));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n            ");

        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "class", "field");
        builder.AddMarkupContent(29, "<span>Password</span>\r\n                ");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "input-wrap");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "class", "input");
        // Toggling _show only swaps the input type, and the bound value is kept, so the typed
        // password survives the switch.
        builder.AddAttribute(34, "type", _show ? "text" : "password");
        builder.AddAttribute(35, "autocomplete", "current-password");
        builder.AddAttribute(36, "disabled", _busy);
        builder.AddAttribute(37, "value", BindConverter.FormatValue(_password));
        builder.AddAttribute(38, "oninput", EventCallback.Factory.CreateBinder(this, value => _password = value, _password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n                    ");
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "class", "reveal");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _show = !_show));
        // A tabindex of -1 removes the reveal button from keyboard tab order.
        builder.AddAttribute(44, "tabindex", "-1");
        builder.AddContent(45, _show ? "Hide" : "Show");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "alert alert-danger");
            builder.AddAttribute(48, "role", "alert");
            builder.AddContent(49, _error);
            builder.CloseElement();
        }

        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "class", "btn btn-primary btn-lg btn-block");
        builder.AddAttribute(52, "type", "submit");
        // Beyond busy and CanSubmit, the button also stays disabled until AppConfig.IsConfigured
        // is true.
        builder.AddAttribute(53, "disabled", _busy || !CanSubmit || !AppConfig.IsConfigured);
        if (_busy)
        {
            builder.AddMarkupContent(54, "<span class=\"spinner\" aria-hidden=\"true\"></span>");
            builder.AddMarkupContent(55, "<span>Signing in…</span>");
        }
        else
        {
            builder.AddMarkupContent(56, "<span>Sign in</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(57, "\r\n            ");

        builder.OpenElement(58, "button");
        builder.AddAttribute(59, "class", "btn btn-link");
        builder.AddAttribute(60, "type", "button");
        builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/welcome", false, false)));
        builder.AddAttribute(62, "disabled", _busy);
        builder.AddContent(63, "Back");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The third argument replaces the current history entry, so pressing Back from /home does
        // not return to /signin.
        if (Auth.IsSignedIn) Nav.NavigateTo("/home", false, true);
    }

    private async Task SubmitAsync()
    {
        // The guard is re-checked here because the handler can fire, for example on Enter,
        // independently of the submit button's disabled state.
        if (_busy || !CanSubmit) return;
        // Blazor re-renders at the handler's first await, so setting these flags before the call
        // shows the spinner and hides any earlier error while LoginAsync runs.
        _busy = true; _error = null;
        var r = await Auth.LoginAsync(_username, _password);
        // _busy is reset before branching so the form becomes usable again on both the success and
        // failure paths.
        _busy = false;
        // On failure the username is kept but the password is cleared, and r.Message is shown in
        // the alert on the next render.
        if (!r.Success) { _error = r.Message; _password = ""; return; }
        Nav.NavigateTo("/home", false, true);
    }
}
