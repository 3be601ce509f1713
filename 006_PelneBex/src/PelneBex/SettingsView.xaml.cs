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
            // Loads the XAML, which creates the Save and Cancel buttons.
            InitializeComponent();
        }
    }

    /// <summary>
    /// View model for the settings view.
    /// </summary>
    public class SettingsViewModel : Screen 
    {
        /// <summary>
        /// Gets the title of this window
        /// </summary>
        public string Title
        {
            // The window's Title attribute binds to this property, so the settings window always
            // shows this fixed text.
            get { return "Settings"; }
        }
    }
}
