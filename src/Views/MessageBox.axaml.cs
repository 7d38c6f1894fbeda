/*
 * Shows a text dialog with a chosen set of buttons and returns the user's choice as a task. Show
 * builds the window, fills its named text block and button panel, and stores the pressed button's
 * result in a local variable shared with the click handlers. The task completes when the window
 * closes, with the pressed button's result, or the default if no button was pressed.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using System.Threading.Tasks;

namespace TE1700ModbusClient.Views
{
    public partial class MessageBox : Window
    {
        public enum MessageBoxButtons
        {
            Ok,
            OkCancel,
            YesNo,
            YesNoCancel
        }

        public enum MessageBoxResult
        {
            Ok,
            Cancel,
            Yes,
            No
        }

        public MessageBox()
        {
            InitializeComponent();
        }
        public static Task<MessageBoxResult> Show(Window parent, string text, string title,
            MessageBoxButtons buttons)
        {
            MessageBoxResult res = MessageBoxResult.Ok;
            var msgbox = new MessageBox()
            {
                Title = title
            };
            msgbox.FindControl<TextBlock>("Text").Text = text;
            var buttonPanel = msgbox.FindControl<StackPanel>("Buttons");

            void AddButton(string caption, MessageBoxResult r, bool def = false)
            {
                var btn = new Button() { Content = caption };
                btn.Click += (_, __) =>
                {
                    res = r;
                    msgbox.Close();
                };
                buttonPanel.Children.Add(btn);
                // Each default call overwrites the previous one, so the last default wins:
                // OkCancel ends on Cancel, YesNoCancel on Cancel, and YesNo on No.
                if (def) res = r;
            }

            if (buttons == MessageBoxButtons.Ok || buttons == MessageBoxButtons.OkCancel)
                AddButton("Ok", MessageBoxResult.Ok, true);

            if (buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel)
            {
                AddButton("Yes", MessageBoxResult.Yes);
                AddButton("No", MessageBoxResult.No, true);
            }

            if (buttons == MessageBoxButtons.OkCancel || buttons == MessageBoxButtons.YesNoCancel)
                AddButton("Cancel", MessageBoxResult.Cancel, true);

            var tcs = new TaskCompletionSource<MessageBoxResult>();
            // Completing on Closed rather than on click means closing the window any other way
            // also returns the default result.
            msgbox.Closed += (_, __) => tcs.TrySetResult(res);
            if (parent != null) msgbox.ShowDialog(parent);
            else msgbox.Show();

            return tcs.Task;
        }
    }
}
