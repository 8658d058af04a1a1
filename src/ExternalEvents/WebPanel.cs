using System;
using System.Web;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace ObveRa.Common.ExternalEvents
{
    /// <summary>
    /// Embedded browser showing the sign-in page. The page hands the session token back by
    /// navigating to an address whose query holds "token"; the session is then stored and the
    /// login window closed.
    /// </summary>
    public class WebPanel : UserControl
    {
        private readonly WebBrowser browser = new WebBrowser();

        public WebPanel()
        {
            Content = browser;
            browser.Navigated += Browser_Navigated;
        }

        public void Navigate(string url) => browser.Navigate(url);

        private void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            string token = e.Uri == null ? null : HttpUtility.ParseQueryString(e.Uri.Query)["token"];
            if (LoginEvent.StoreSession(token))
                LoginEvent.CloseLoginWindow();
        }
    }
}
