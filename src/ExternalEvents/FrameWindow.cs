using System.Windows;

namespace ObveRa.Common.ExternalEvents
{
    /// <summary>A plain window that hosts a web panel opened at the given address.</summary>
    public class FrameWindow : Window
    {
        public FrameWindow(string url, WebPanel panel)
        {
            Title = "Daldavel";
            Width = 520;
            Height = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = panel;
            panel.Navigate(url);
        }
    }
}
