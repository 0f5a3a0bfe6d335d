/*
 * WPF user control exposing a Switch dependency property, which holds the SwitchConfigModel its
 * markup can bind to.
 */
using CALVATOR.Devices;
using CALVATOR.Models;
using System.Windows.Controls;
using System.Windows;

namespace CALVATOR.Views
 {
    public partial class VMModuleSingleSwitchControl : UserControl
    {
        public VMModuleSingleSwitchControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The default SwitchConfigModel(0) is created once and shared by every instance whose
        /// Switch is never set.
        /// </summary>
        public static readonly DependencyProperty SwitchProperty =
            DependencyProperty.Register(
                nameof(Switch),
                typeof(SwitchConfigModel),
                typeof(VMModuleSingleSwitchControl),
                new PropertyMetadata(new SwitchConfigModel(0)));

        public SwitchConfigModel Switch
        {
            get => (SwitchConfigModel)GetValue(SwitchProperty);
            set => SetValue(SwitchProperty, value);
        }
    }
}
