using System.Threading.Tasks;
using Caliburn.Micro;

namespace PelneBex
{
    /// <summary>
    /// View model for disclaimerview (Caliburn finds the view by dropping "Model" from this name):
    /// the first button accepts the disclaimer, the second declines it.
    /// </summary>
    public class disclaimerviewModel : Screen
    {
        public Task FirstButton()
        {
            return this.TryCloseAsync(true);
        }

        public Task SecondButton()
        {
            return this.TryCloseAsync(false);
        }
    }
}
