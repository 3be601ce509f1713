/*
 * Code-behind for the disclaimer window; it only loads its XAML.
 */
namespace PelneBex
{
	public sealed partial class disclaimerview : Elysium.Controls.Window
	{
		public disclaimerview()
		{
			this.InitializeComponent();
		}
	}
}
