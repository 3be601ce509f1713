/*
 * Code-behind for the client window that points the settings glyph's font at Segoe UI in the
 * Windows Fonts folder, or at Verdana there when the Segoe UI file is missing.
 */
using System;
using System.IO;

namespace PelneBex
{
	public partial class ClientView : Elysium.Controls.Window
	{
		private static readonly string Windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

		private static readonly string SegoeUI = string.Concat(Windows, "\\Fonts\\SegoeUI.ttf");

		private static readonly string Verdana = string.Concat(Windows, "\\Fonts\\Verdana.ttf");

		public ClientView()
		{
			this.InitializeComponent();
		}

		private void AccentGlyphInitialized(object sender, EventArgs e)
		{
			this.SettingsGlyph.FontUri = new Uri(File.Exists(SegoeUI) ? SegoeUI : Verdana);
		}
	}
}
