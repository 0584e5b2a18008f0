// Stand-in for the CAD host's Rhino.Input.Custom getter base: prompt, options and the last result.
// Typed: an option name (or name=value for a number option), "cancel" (Escape), nothing (Enter),
// or what the getter itself reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;

namespace Rhino.Input.Custom
{
    public abstract partial class GetBaseClass
    {
        string prompt = "";
        string defaultString;
        readonly List<CommandLineOption> options = new List<CommandLineOption>();
        GetResult result = GetResult.NoResult;
        CommandLineOption option;
        protected double number;
        protected Point3d point;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;

        public void SetDefaultString(string defaultValue) => defaultString = defaultValue;

        /// <summary>Enter always gives Nothing (or the getter's default).</summary>
        public void AcceptNothing(bool enable) { }

        /// <returns>The option's index (from 1), as Option().Index reports it.</returns>
        public int AddOption(string englishOption) => AddOption(new CommandLineOption(options.Count + 1, englishOption, null, null));

        public int AddOption(LocalizeStringPair optionName) =>
            AddOption(new CommandLineOption(options.Count + 1, optionName.English, optionName.Local, null));

        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) =>
            AddOption(new CommandLineOption(options.Count + 1, englishName, null, numberValue));

        int AddOption(CommandLineOption o)
        {
            options.Add(o);
            return o.Index;
        }

        public CommandLineOption Option() => result == GetResult.Option ? option : null;

        public int OptionIndex() => Option()?.Index ?? -1;

        public double Number() => number;

        public Point3d Point() => point;

        public Result CommandResult()
        {
            switch (result)
            {
                case GetResult.Cancel: return Rhino.Commands.Result.Cancel;
                case GetResult.Nothing: return Rhino.Commands.Result.Nothing;
                case GetResult.NoResult: return Rhino.Commands.Result.Failure;
                default: return Rhino.Commands.Result.Success;
            }
        }

        /// <summary>
        /// The getter's own reading of a line: a result, NoResult after it has said why the line
        /// is refused, or null when the line means nothing to it.
        /// </summary>
        internal virtual GetResult? ParseInput(string line) => null;

        internal virtual string DefaultText => defaultString;

        /// <summary>Asks until a line gives a result.</summary>
        internal GetResult Ask()
        {
            var text = prompt;
            if (DefaultText != null) text += $" <{DefaultText}>";
            if (options.Count > 0) text += " ( " + string.Join("  ", options.Select(o => o.Describe())) + " )";
            while (true)
            {
                var line = CommandLineReader.Read(text);
                // The end of console input counts as Cancel, the same result that Escape gives at
                // a Rhino prompt.
                if (line == null || line.Equals("cancel", StringComparison.OrdinalIgnoreCase)) return result = GetResult.Cancel;
                if (TryOption(line, out var chosen))
                {
                    if (chosen == null) continue;
                    option = chosen;
                    return result = GetResult.Option;
                }
                var parsed = ParseInput(line);
                // A refused line asks again with the same prompt, so Ask never returns NoResult;
                // CommandResult gives Failure only if Ask has not run yet.
                if (parsed == GetResult.NoResult) continue;
                if (parsed != null) return result = parsed.Value;
                // The empty line is tested only after ParseInput, so a getter can turn Enter into
                // a result of its own, such as its default, before Enter falls back to Nothing.
                if (line.Length == 0) return result = GetResult.Nothing;
                RhinoApp.WriteLine($"Unknown command-line input: {line}");
            }
        }

        /// <summary>True when the line names an option; chosen is null when its value was refused.</summary>
        bool TryOption(string line, out CommandLineOption chosen)
        {
            chosen = null;
            var eq = line.IndexOf('=');
            var name = (eq < 0 ? line : line.Substring(0, eq)).Trim();
            var o = options.FirstOrDefault(x => x.Matches(name));
            if (o == null || name.Length == 0) return false;
            if (o.Number == null)
            {
                chosen = o;
                return true;
            }
            var value = eq < 0 ? CommandLineReader.Read($"{o.EnglishName} <{o.Number.CurrentValue.ToString(CultureInfo.InvariantCulture)}>") : line.Substring(eq + 1).Trim();
            // End of input at the value prompt still counts as naming the option but chooses
            // nothing, so Ask reads again; that next read is also null, and Ask then returns
            // Cancel.
            if (value == null) return true;
            // An empty value keeps the current number and still picks the option. For
            // "Height=abc", or for a number outside the limits, the range is printed, chosen stays
            // null, and Ask shows the main prompt again.
            if (value.Length == 0 || (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && o.Number.TrySet(v)))
                chosen = o;
            else
                RhinoApp.WriteLine($"{o.EnglishName} must be a number from {o.Number.LowerLimit} to {o.Number.UpperLimit}.");
            return true;
        }
    }

    public partial class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName, string localName, OptionDouble number)
        {
            Index = index;
            EnglishName = englishName;
            LocalName = localName;
            Number = number;
        }

        public int Index { get; }
        public string EnglishName { get; }
        internal string LocalName { get; }
        internal OptionDouble Number { get; }

        internal bool Matches(string name) =>
            string.Equals(name, EnglishName, StringComparison.OrdinalIgnoreCase) || string.Equals(name, LocalName, StringComparison.OrdinalIgnoreCase);

        internal string Describe()
        {
            var text = LocalName == null ? EnglishName : $"{EnglishName}/{LocalName}";
            return Number == null ? text : $"{text}={Number.CurrentValue.ToString(CultureInfo.InvariantCulture)}";
        }
    }

    public partial class OptionDouble
    {
        public OptionDouble(double initialValue) : this(initialValue, double.MinValue, double.MaxValue) { }

        public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
        {
            CurrentValue = initialValue;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public double CurrentValue { get; set; }
        internal double LowerLimit { get; }
        internal double UpperLimit { get; }

        internal bool TrySet(double value)
        {
            if (value < LowerLimit || value > UpperLimit) return false;
            CurrentValue = value;
            return true;
        }
    }
}
