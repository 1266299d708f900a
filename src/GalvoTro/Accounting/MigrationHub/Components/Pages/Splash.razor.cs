/*
 * After the first render, restores a saved sign-in while updating a status line, then replaces the
 * current history entry with /home or /welcome.
 */
namespace GalvoTro.Accounting.MigrationHub.Components.Pages;

public partial class Splash
{
    private string _status = "Starting up…";

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;

        // Started first so both 700 ms delays and the restore run inside this minimum wait.
        var minimum = Task.Delay(2600);

        await Task.Delay(700);
        _status = "Securing your session…";
        StateHasChanged();
        bool signedIn = await Auth.RestoreAsync();

        await Task.Delay(700);
        _status = signedIn ? "Welcome back" : "Ready";
        StateHasChanged();

        await minimum;

        Nav.NavigateTo(signedIn ? "/home" : "/welcome", forceLoad: false, replace: true);
    }
}
