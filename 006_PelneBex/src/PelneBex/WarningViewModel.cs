using System.Threading.Tasks;
using Caliburn.Micro;

namespace PelneBex
{
    /// <summary>
    /// View model for the warning shown before the tuner's file is written to the car; its dialog
    /// result is true only when the customer agrees.
    /// </summary>
    public class WarningViewModel : Screen
    {
        public Task Agree()
        {
            return this.TryCloseAsync(true);
        }

        public Task Cancel()
        {
            return this.TryCloseAsync(false);
        }
    }
}
