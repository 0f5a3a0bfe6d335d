/*
 * Code-behind for a user control that only loads its XAML-defined components.
 */
using System.Windows.Controls;

namespace CALVATOR.Views;
public partial class VMModuleMulti : UserControl
{
    public VMModuleMulti()
    {
        this.InitializeComponent();
    }
}
