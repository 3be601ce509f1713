/*
 * Code-behind for an Elysium-styled window whose only logic is loading its XAML-declared content
 * when it is constructed.
 */
namespace PelneBex
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using Caliburn.Micro;
    using Elysium.Controls;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : Elysium.Controls.Window
    {
        public SettingsView()
        {
            // Without this call the content declared in the XAML is never created.
            InitializeComponent();
        }
    }
}
