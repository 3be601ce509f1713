using System.Threading.Tasks;
using Caliburn.Micro;
using Flash;

namespace PelneBex
{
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

        private readonly Flash.Flash flash;

        /// <summary>
        /// Edits the configuration Flash loads beside the program (Config.xml).
        /// </summary>
        public SettingsViewModel(Flash.Flash flash)
        {
            this.flash = flash;
            this.FlashConfiguration = flash.LoadConfiguration();
        }

        public FlashConfiguration FlashConfiguration { get; private set; }

        public Task Save()
        {
            this.flash.SaveConfiguration(this.FlashConfiguration);
            return this.TryCloseAsync(true);
        }

        public Task Cancel()
        {
            return this.TryCloseAsync(false);
        }
    }
}
