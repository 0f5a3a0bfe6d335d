using CALVATOR.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
namespace CALVATOR;
/// <summary>
/// Interaction logic for SplashScreenWindow.xaml
/// </summary>
public partial class SplashScreenWindow : Window
{
    private readonly System.Threading.Timer timer;
    private readonly ILogger<SplashScreenWindow> _logger;


    public SplashScreenWindow()
    {
        InitializeComponent();
        Style = (Style)FindResource(typeof(Window));

        // Set version text
        prodVerText.Text = "v" + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion?.Split("+")[0];

        // Close splash screen and open home window after delay
        int delayInMilliseconds = 2000; // 2 seconds
        // One-shot timer: the Timeout.Infinite period means the callback runs once, on a
        // thread-pool thread.
        timer = new System.Threading.Timer(TimerCallback, null, delayInMilliseconds, Timeout.Infinite);

        // App.Services must already be built before this window is constructed.
        _logger = App.Services.GetRequiredService<ILogger<SplashScreenWindow>>();
        _logger.LogTrace("Application starting...");
    }
    private void TimerCallback(object? state)
    {
        // This method is called after the delay
        Dispatcher.Invoke(() =>
        {
            // Create and show the HomeWindow
            var homeWindow = new HomeWindow
            {
                DataContext = App.Services.GetRequiredService<MainViewModel>(),
            };
            // Shown before this window closes. Under WPF's default shutdown mode, closing the last
            // open window ends the application.
            homeWindow.Show();

            // Close the current window
            Close();
        });
    }
}
