/*
 * Main window that, once it is first rendered, opens the connection settings dialog and runs
 * MainViewModel's ConnectCommand when the dialog is accepted; cancelling that first dialog shuts
 * the application down. The _conSettOpenedManually flag separates this first dialog from later
 * ones opened by the button, which neither connect nor quit. The window also pushes TreeView
 * selections into MainViewModel and keeps the message text scrolled to the end.
 */
using CALVATOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Windows;
using System.Windows.Controls;
namespace CALVATOR;
public partial class HomeWindow : Window
{
    private readonly ILogger<HomeWindow> _logger;
    /// <summary>
    /// Set by the button and never reset, so after any manual open the auto-connect and shutdown
    /// paths are skipped for the rest of the session.
    /// </summary>
    private bool _conSettOpenedManually = false;

    public HomeWindow()
    {
        InitializeComponent();
        Style = (Style)FindResource(typeof(Window));
        _logger = App.Services.GetRequiredService<ILogger<HomeWindow>>();
    }
    #region Click Methods
    private void Window_ContentRendered(object sender, EventArgs e)
    {
        ShowConnectionWindow();
    }
    private string FormatTimestamp()
    {
        return DateTime.Now.ToString("HH:mm:ss");
    }
    private void Click_ConnectionSettings(object sender, RoutedEventArgs e)
    {
        _conSettOpenedManually = true;
        ShowConnectionWindow();
    }

    private void ShowConnectionWindow()
    {
        var connectionSettingsWindow = new ConnectionSettings
        {
            Owner = this
        };
        bool? accepted = connectionSettingsWindow.ShowDialog();
        Focus();

        if (accepted == true)
        {
            if (!_conSettOpenedManually)
            {
                // Auto-connect if it was the initial connection
                var mainViewModel = (MainViewModel)this.DataContext;
                if (mainViewModel.ConnectCommand.CanExecute(null))
                {
                    mainViewModel.ConnectCommand.Execute(null);
                }
            }
        }
        else
        {
            if (!_conSettOpenedManually)
            {
                // Quit if cancel; was initial connection
                Application.Current.Shutdown();
            }
        }
    }
    #endregion
    private void SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Update the selected node in the MainViewModel ; prevents TreeView selected item bug from Source Validation Update Error
        if (e.NewValue is TreeViewItem item)
        {
            // Only items whose name starts with vmNode are forwarded; other selections leave
            // SelectedNode unchanged.
            if (item.Name.StartsWith("vmNode"))
            {
                if (this.DataContext is MainViewModel vm)
                {
                    vm.SelectedNode = item;
                }
            }
        }
    }
    private void ScrollToBottom(object sender, TextChangedEventArgs e)
    {
        tbMessageText.ScrollToEnd();
    }
}
