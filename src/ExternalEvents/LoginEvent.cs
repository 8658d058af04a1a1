using Autodesk.Revit.UI;
namespace ObveRa.Common.ExternalEvents
{
	internal class LoginEvent : IExternalEventHandler
	{
		private static FrameWindow window;

		private static UIApplication _application;

		/// <summary>
		/// At most one login window exists at a time; Closed resets the static field so the next
		/// Execute creates a new one.
		/// </summary>
		public void Execute(UIApplication app)
		{
			_application = app;
			if (window == null)
			{
				window = new FrameWindow(ConfigurationManager.LoginWebsite, new WebPanel());
				window.Closed += delegate
				{
					window = null;
				};
				window.Show();
			}
			// With a token already present, the window is closed right away, including one shown
			// just above.
			if (string.IsNullOrEmpty(ConfigurationManager.access_token))
			{
				window.Dispatcher.Invoke(delegate
				{
					window.Activate();
				});
			}
			else
			{
				window.Dispatcher.Invoke(delegate
				{
					window.Close();
				});
			}
		}

		/// <summary>
		/// Keeps the token a finished sign-in hands back, with the email it carries, in the
		/// registry and the session. A token that isn't a JWT is refused.
		/// </summary>
		public static bool StoreSession(string token)
		{
			if (!Utils.TokenUtils.CanReadToken(token))
				return false;

			string email = Utils.TokenUtils.TryGetEmail(token);
			Service.RegistryService.RegisterToken(token);
			Service.RegistryService.RegisterUserEmail(email, token);
			ConfigurationManager.access_token = token;
			ConfigurationManager.UserEmail = email;
			ConfigurationManager.Login = true;
			return true;
		}

		public static void CloseLoginWindow()
		{
			if (window != null)
			{
				window.Close();
			}
		}

		public string GetName()
		{
			return "Login Event";
		}
	}
}
