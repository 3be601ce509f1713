namespace PelneBex
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;

    /// <summary>
    /// Interaction logic for RootView.xaml
    /// </summary>
    public sealed partial class RootView : Window
    {
    }
}
