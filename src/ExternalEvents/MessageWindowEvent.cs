/*
 * External event handler that shows a message window when Revit runs it. Title and message are
 * static, so every instance shares whatever was last set through either constructor or SetMessage.
 */
using Autodesk.Revit.UI;
namespace ObveRa.Common.ExternalEvents
{
	internal class MessageWindowEvent : IExternalEventHandler
	{
		private static FrameWindow window;

		private static string Message;

		private static string Title;

		public MessageWindowEvent(string title, string message)
		{
			Message = message;
			Title = title;
		}

		public MessageWindowEvent()
		{
		}

		public void SetMessage(string title, string message)
		{
			Title = title;
			Message = message;
		}

		public void Execute(UIApplication app)
		{
			MessageWindow.Show(Message, false);
		}

		public string GetName()
		{
			return "Message Window Event";
		}
	}
}
