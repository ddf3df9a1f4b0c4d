// The device stand-in's system dialogs (Forms alerts, action sheets, prompts and picker lists, as Android's AlertDialog shows them) and the notification shade.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Device
{
    /// <summary>
    /// An open dialog: title, message, an optional text field and its buttons; back cancels it.
    /// </summary>
    internal sealed class Dialog
    {
        public string Kind { get; set; }

        public string Title { get; set; }

        public string Message { get; set; }

        public string Input { get; set; }

        public bool HasInput { get; set; }

        public List<(string Text, Action Run)> Buttons { get; } = new List<(string, Action)>();

        public Action OnCancel { get; set; }

        public void Cancel()
        {
            Dialogs.Close(this);
            OnCancel?.Invoke();
        }

        public void Show(Screen screen)
        {
            screen.AddTitle($"dialog: {Kind}" + (string.IsNullOrEmpty(Title) ? string.Empty : " \"" + Title + "\""));
            if (!string.IsNullOrEmpty(Message))
            {
                screen.AddTitle("  " + Message.Replace("\n", "\n  "));
            }

            if (HasInput)
            {
                screen.Add(0, "Entry", Input ?? string.Empty, null).OnType = text => Input = text;
            }

            foreach (var button in Buttons)
            {
                var run = button.Run;
                screen.Add(0, "Button", button.Text, null, () =>
                {
                    Dialogs.Close(this);
                    run();
                });
            }
        }
    }

    internal static class Dialogs
    {
        private static readonly List<Dialog> Open = new List<Dialog>();

        // MessagingCenter keeps its subscribers weakly.
        private static readonly object Owner = new object();

        public static Dialog Current => Open.LastOrDefault();

        /// <summary>
        /// What Forms' Android platform does: it listens for the pages' alert, action sheet and prompt requests.
        /// </summary>
        public static void Install()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(Owner, Page.AlertSignalName, (page, args) =>
            {
                var dialog = new Dialog { Kind = "alert", Title = args.Title, Message = args.Message, OnCancel = () => args.SetResult(false) };
                if (args.Accept != null)
                {
                    dialog.Buttons.Add((args.Accept, () => args.SetResult(true)));
                }

                if (args.Cancel != null)
                {
                    dialog.Buttons.Add((args.Cancel, () => args.SetResult(false)));
                }

                Show(dialog);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Owner, Page.ActionSheetSignalName, (page, args) =>
            {
                var dialog = new Dialog { Kind = "action sheet", Title = args.Title, OnCancel = () => args.SetResult(args.Cancel) };
                foreach (var text in new[] { args.Destruction }.Concat(args.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { args.Cancel }).Where(t => t != null))
                {
                    dialog.Buttons.Add((text, () => args.SetResult(text)));
                }

                Show(dialog);
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(Owner, Page.PromptSignalName, (page, args) =>
            {
                var dialog = new Dialog { Kind = "prompt", Title = args.Title, Message = args.Message, HasInput = true, Input = args.InitialValue, OnCancel = () => args.SetResult(null) };
                dialog.Buttons.Add((args.Accept, () => args.SetResult(dialog.Input ?? string.Empty)));
                dialog.Buttons.Add((args.Cancel, () => args.SetResult(null)));
                Show(dialog);
            });
        }

        /// <summary>
        /// A list to pick one entry from (the picker's dialog).
        /// </summary>
        public static void Choose(string title, IList<string> entries, Action<int> chosen)
        {
            var dialog = new Dialog { Kind = "list", Title = title };
            for (var i = 0; i < entries.Count; i++)
            {
                var index = i;
                dialog.Buttons.Add((entries[i], () => chosen(index)));
            }

            Show(dialog);
        }

        public static void Close(Dialog dialog) => Open.Remove(dialog);

        private static void Show(Dialog dialog)
        {
            Open.Add(dialog);
        }
    }

    /// <summary>
    /// The notification shade: lists the posted notifications by position and taps one (or one of its actions).
    /// </summary>
    internal static class Shade
    {
        private static Dictionary<int, string> known = new Dictionary<int, string>();

        /// <summary>
        /// Tells of each notification posted, changed or removed since the last look.
        /// </summary>
        public static void Announce()
        {
            var now = NotificationManager.Shade.ToDictionary(n => n.Key, n => n.Value.ToString());
            foreach (var entry in now.Where(n => !known.TryGetValue(n.Key, out var text) || text != n.Value))
            {
                Program.Say($"* notification {entry.Key}: {entry.Value}");
            }

            foreach (var id in known.Keys.Where(id => !now.ContainsKey(id)))
            {
                Program.Say($"* notification {id} removed");
            }

            known = now;
        }

        public static void Print()
        {
            var lines = NotificationManager.Shade.Select((n, i) => $"({i + 1}) id {n.Key}: {n.Value}");
            Program.Say(string.Join("\n", new[] { "== shade ==" }.Concat(lines).Concat(new[] { "== end ==" })));
        }

        /// <summary>
        /// Taps the notification at <paramref name="position"/> (1-based, as shade lists them), or its action given by
        /// number (1-based) or title.
        /// </summary>
        public static bool Tap(string position, string action)
        {
            var shade = NotificationManager.Shade;
            if (!int.TryParse(position, out var index) || index < 1 || index > shade.Count)
            {
                return false;
            }

            var notification = shade[index - 1];
            var actionIndex = -1;
            if (!string.IsNullOrEmpty(action))
            {
                actionIndex = int.TryParse(action, out var number)
                    ? number - 1
                    : notification.Value.Actions.FindIndex(a => string.Equals(a.Title, action, StringComparison.OrdinalIgnoreCase));
                if (actionIndex < 0)
                {
                    return false;
                }
            }

            return NotificationManager.Tap(notification.Key, actionIndex);
        }
    }
}
