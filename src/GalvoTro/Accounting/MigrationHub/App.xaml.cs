using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace GalvoTro.Accounting.MigrationHub;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The window opens at 1320×820 and cannot be resized below 1080×700.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new MainPage())
        {
            Title = "Norbeza Migration Hub",
            Width = 1320,
            Height = 820,
            MinimumWidth = 1080,
            MinimumHeight = 700
        };

        // Open the window centred on the display. The logical screen size is
        // the physical size divided by the display scale.
        var display = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
        // Example: a 2560×1440 display at density 2 is 1280×720 logical. (1280 − 1320) / 2 gives
        // −20, which is clamped to 0 so the window never starts off-screen.
        window.X = Math.Max(0, (display.Width / display.Density - window.Width) / 2);
        window.Y = Math.Max(0, (display.Height / display.Density - window.Height) / 2);
        return window;
    }
}
