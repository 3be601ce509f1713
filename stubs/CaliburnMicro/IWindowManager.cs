// Stand-in for Caliburn.Micro's IWindowManager (the WPF package, not served here): the one member
// the view models call. The app's bootstrapper hands in Caliburn's WPF WindowManager for it.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        /// <summary>
        /// Shows the view of rootModel as a modal dialog; the result is the dialog result the view
        /// model closes with (TryCloseAsync).
        /// </summary>
        Task<bool?> ShowDialogAsync(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }
}
