/*
 * A MAUI content page whose constructor only loads its XAML-defined layout.
 */
using Microsoft.Maui.Controls;

namespace GalvoTro.Accounting.MigrationHub;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }
}
