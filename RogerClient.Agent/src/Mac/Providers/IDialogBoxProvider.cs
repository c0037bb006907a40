/*
 * Declares asynchronous message and yes/no dialogs; the yes/no variant yields the answer as a
 * bool, and DialogBoxType selects the message kind.
 */
using System.Threading.Tasks;

namespace RogerClient.Agent.Mac.Providers;

public interface IDialogBoxProvider
{
    Task ShowMessageDialogAsync(object sender, string title, string body, DialogBoxType type);

    Task<bool> ShowYesNoQuestionDialogAsync(object sender, string title, string body);
}

public enum DialogBoxType
{
    Info = 1,
    Warning = 2,
    Error = 3,
    Notice = 4
}
