/*
 * Dialog window that takes ConnectionSettingsViewModel from the container and closes with
 * DialogResult true when the view model raises RequestClose. If no view model is resolved at
 * construction, it subscribes once one arrives through DataContextChanged.
 */
using CALVATOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;

namespace CALVATOR;
public partial class ConnectionSettings : Window
{
    public ConnectionSettings()
    {
        InitializeComponent();
        Style = (Style)FindResource(typeof(Window));
        DataContext = App.Services.GetService<ConnectionSettingsViewModel>();
        if (DataContext is ConnectionSettingsViewModel vm)
        {
            vm.RequestClose += () =>
            {
                // Setting DialogResult is what makes the caller's ShowDialog return true.
                DialogResult = true;
                Close();
            };
        }
        else
        {
            this.DataContextChanged += (s, e) =>
            {
                if (e.NewValue is ConnectionSettingsViewModel vmm)
                {
                    vmm.RequestClose += () =>
                    {
                        DialogResult = true;
                        Close();
                    };
                }
            };
        }
    }
}
