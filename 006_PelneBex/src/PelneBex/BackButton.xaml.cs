namespace PelneBex
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// A special back button
    /// </summary>
    public sealed partial class BackButton : Button
    {
    }
}
