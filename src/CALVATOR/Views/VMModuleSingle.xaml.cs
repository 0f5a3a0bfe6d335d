/*
 * Reflows a user control by its width. Each resize checks three independent thresholds: one caps
 * ContentGrid's width, one moves ButtonPanel, and one shows either InfoTopPanel or the six grid
 * labels and values for serial number, software version and claimed address.
 */
using CALVATOR.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace CALVATOR.Views;
public partial class VMModuleSingle : UserControl
{
    public VMModuleSingle()
    {
        this.InitializeComponent();
        // Hooking SizeChanged after InitializeComponent means every named element exists when the
        // handler first runs.
        this.SizeChanged += VMModuleSingle_SizeChanged;
    }

    /// <summary>
    /// Each threshold sets both branches, so shrinking and then widening restores the wide layout.
    /// At 600 wide, for example, the grid caps at 800, the buttons stay left (600 ≥ 590) and the
    /// grid rows replace the top panel (600 &lt; 630).
    /// </summary>
    private void VMModuleSingle_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Side Panel Width Adjustment
        if (e.NewSize.Width < 1300) // Adjust this value as needed
        {
            ContentGrid.MaxWidth = 800; // Adjust this value as needed
        }
        else
        {
            ContentGrid.MaxWidth = 10000; // Adjust this value as needed
        }

        // Button Panel Width Adjustment
        if (e.NewSize.Width < 590) // Adjust this value as needed
        {
            ButtonPanel.HorizontalAlignment = HorizontalAlignment.Right;
        }
        else
        {
            ButtonPanel.HorizontalAlignment = HorizontalAlignment.Left;
        }

        // Top Bar Adjustment
        if (e.NewSize.Width < 630) // Adjust this value as needed
        {
            // The top panel and the six grid elements are always set to opposite visibilities, so
            // the three values show in only one place.
            InfoTopPanel.Visibility = Visibility.Collapsed;
            GridInfoSerNumLabel.Visibility = Visibility.Visible;
            GridInfoSerNumValue.Visibility = Visibility.Visible;
            GridInfoSWVerLabel.Visibility = Visibility.Visible;
            GridInfoSWVerValue.Visibility = Visibility.Visible;
            GridInfoClaimAddLabel.Visibility = Visibility.Visible;
            GridInfoClaimAddValue.Visibility = Visibility.Visible;
        }
        else
        {
            InfoTopPanel.Visibility = Visibility.Visible;
            GridInfoSerNumLabel.Visibility = Visibility.Collapsed;
            GridInfoSerNumValue.Visibility = Visibility.Collapsed;
            GridInfoSWVerLabel.Visibility = Visibility.Collapsed;
            GridInfoSWVerValue.Visibility = Visibility.Collapsed;
            GridInfoClaimAddLabel.Visibility = Visibility.Collapsed;
            GridInfoClaimAddValue.Visibility = Visibility.Collapsed;
        }
    }
}
