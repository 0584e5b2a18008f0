// Stand-in for the CAD host's Rhino.UI.Dialogs: message boxes are asked on the console.
using Rhino.Input;

namespace Rhino.UI
{
    public enum ShowMessageButton { OK = 0, YesNo = 4 }
    public enum ShowMessageIcon { None = 0, Question = 0x20 }
    public enum ShowMessageResult { OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public static partial class Dialogs
    {
        public static void ShowMessage(string message, string title) =>
            ShowMessage(message, title, ShowMessageButton.OK, ShowMessageIcon.None);

        /// <summary>Reads the answer by button name (yes, no, ok, ...; y and n too). Enter gives the
        /// first button, cancel or end of input Cancel.</summary>
        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            var names = ButtonNames(buttons);
            while (true)
            {
                var line = CommandLineReader.Read($"[{title}] {message} ({string.Join("/", names)})");
                if (line == null || line.Equals("cancel", System.StringComparison.OrdinalIgnoreCase)) return ShowMessageResult.Cancel;
                if (line.Length == 0) return Parse(names[0]);
                foreach (var name in names)
                    if (name.Equals(line, System.StringComparison.OrdinalIgnoreCase) || (line.Length == 1 && char.ToLowerInvariant(name[0]) == char.ToLowerInvariant(line[0])))
                        return Parse(name);
                RhinoApp.WriteLine($"Answer one of: {string.Join(", ", names)}");
            }
        }

        static ShowMessageResult Parse(string name) => (ShowMessageResult)System.Enum.Parse(typeof(ShowMessageResult), name, true);

        static string[] ButtonNames(ShowMessageButton buttons)
        {
            switch (buttons)
            {
                case ShowMessageButton.YesNo: return new[] { "Yes", "No" };
                default: return new[] { "OK" };
            }
        }
    }
}
