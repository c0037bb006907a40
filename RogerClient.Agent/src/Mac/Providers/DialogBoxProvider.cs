/*
 * Shows sheets through NSAlert. Both dialog methods require the sender to be an NSWindowController
 * and attach the alert to its window; any other sender, including null, throws ArgumentException.
 * GetAlertStyle maps the dialog type to an alert style. The message dialog returns the sheet task
 * directly, while the yes/no dialog awaits it and compares the response code.
 */
using AppKit;

namespace RogerClient.Agent.Mac.Providers
{
    public class DialogBoxProvider : IDialogBoxProvider
    {
        /// <summary>
        /// AppKit numbers the first added button's response 1000, the second 1001, and so on.
        /// </summary>
        static readonly nint FirstButton = 1000;

        public DialogBoxProvider()
        {
        }

        public Task ShowMessageDialogAsync(object sender, string title, string body, DialogBoxType type)
        {
            var senderWindow = sender as NSWindowController;

            if (senderWindow is null)
            {
                throw new ArgumentException("Sender must be a NSWindowController");
            }

            var alert = new NSAlert
            {
                AlertStyle = GetAlertStyle(type),
                InformativeText = body,
                MessageText = title
            };

            return alert.BeginSheetAsync(senderWindow.Window);
        }

        public async Task<bool> ShowYesNoQuestionDialogAsync(object sender, string title, string body)
        {
            var senderWindow = sender as NSWindowController;

            if (senderWindow is null)
            {
                throw new ArgumentException("Sender must be a NSWindowController");
            }

            var alert = new NSAlert
            {
                AlertStyle = GetAlertStyle(DialogBoxType.Info),
                InformativeText = body,
                MessageText = title
            };
            // Yes is added first, so it answers 1000. No gives 1001 and maps to false, as does any
            // other response.
            alert.AddButton("Yes");
            alert.AddButton("No");

            var response = await alert.BeginSheetAsync(senderWindow.Window);

            return response == FirstButton;
        }

        public static NSAlertStyle GetAlertStyle(DialogBoxType type)
        {
            switch (type)
            {
                case DialogBoxType.Info:
                case DialogBoxType.Notice:
                    return NSAlertStyle.Informational;
                case DialogBoxType.Error:
                    return NSAlertStyle.Critical;
                case DialogBoxType.Warning:
                    return NSAlertStyle.Warning;
                default:
                    return NSAlertStyle.Informational;
            }
        }
    }
}
