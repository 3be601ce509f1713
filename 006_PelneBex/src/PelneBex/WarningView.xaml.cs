/*
 * Code-behind for an Elysium-styled warning window; construction only loads the content declared
 * in its XAML.
 */
namespace PelneBex
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using Caliburn.Micro;
    using Elysium.Controls;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for WarningView.xaml
    /// </summary>
    public partial class WarningView : Elysium.Controls.Window
    {
        public WarningView()
        {
            // Creates the elements declared in the XAML; skipping it leaves the window empty.
            InitializeComponent();
        }
    }
}
