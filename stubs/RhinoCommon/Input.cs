// Plain stand-in for Rhino's SDK (RhinoCommon): command-line prompts, answered from standard input,
// one line an answer. End of input cancels a prompt.
using System.Globalization;
using Rhino.Commands;

namespace Rhino.Input
{
    /// <summary>
    /// Only four of Rhino's results; Rhino's own enum also has others, such as Point and Object.
    /// </summary>
    public enum GetResult
    {
        Cancel,
        Nothing,
        Option,
        Number
    }

    public static class RhinoGet
    {
        /// <summary>An empty line keeps the value; the off or on word sets it.</summary>
        public static Result GetBool(string prompt, bool acceptNothing, string offPrompt, string onPrompt, ref bool boolValue)
        {
            while (true)
            {
                var line = Prompt.Ask($"{prompt} <{(boolValue ? onPrompt : offPrompt)}> ( {offPrompt}  {onPrompt} )");
                if (line == null) return Result.Cancel;
                if (line.Length == 0 && acceptNothing) return Result.Success;
                if (Prompt.Is(line, offPrompt) || Prompt.Is(line, onPrompt))
                {
                    boolValue = Prompt.Is(line, onPrompt);
                    return Result.Success;
                }
                Console.WriteLine($"Choose {offPrompt} or {onPrompt}.");
            }
        }
    }

    internal static class Prompt
    {
        /// <summary>Prints the prompt and reads one line; null at end of input.</summary>
        public static string? Ask(string text)
        {
            Console.Write(text + ": ");
            var line = Console.ReadLine();
            if (Console.IsInputRedirected) Console.WriteLine(line);
            return line?.Trim();
        }

        public static bool Is(string answer, string word) => string.Equals(answer, word, StringComparison.OrdinalIgnoreCase);

        public static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);

        public static bool TryParse(string text, out double value) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass
    {
        protected string CommandPrompt = "";
        protected bool NothingAccepted;

        public void SetCommandPrompt(string prompt) => CommandPrompt = prompt;
        public void AcceptNothing(bool enable) => NothingAccepted = enable;
    }

    public class GetNumber : GetBaseClass
    {
        private double _default, _number;
        private double _lower = double.MinValue, _upper = double.MaxValue;
        private bool _lowerStrict, _upperStrict;

        public void SetDefaultNumber(double defaultNumber) => _default = defaultNumber;

        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan)
        {
            _lower = lowerLimit;
            _lowerStrict = strictlyGreaterThan;
        }

        public void SetUpperLimit(double upperLimit, bool strictlyLessThan)
        {
            _upper = upperLimit;
            _upperStrict = strictlyLessThan;
        }

        public double Number() => _number;

        /// <summary>An empty line takes the default; a number outside the limits is asked again.</summary>
        public GetResult Get()
        {
            while (true)
            {
                var line = Prompt.Ask($"{CommandPrompt} <{Prompt.Format(_default)}>");
                if (line == null) return GetResult.Cancel;
                double value = _default;
                if (line.Length > 0 && !Prompt.TryParse(line, out value))
                {
                    Console.WriteLine("Enter a number.");
                    continue;
                }
                if (value < _lower || value > _upper || (_lowerStrict && value == _lower) || (_upperStrict && value == _upper))
                {
                    Console.WriteLine($"The number must be from {Prompt.Format(_lower)} to {Prompt.Format(_upper)}.");
                    continue;
                }
                _number = value;
                return GetResult.Number;
            }
        }
    }

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        public bool CurrentValue { get; set; }
        internal string OffValue { get; }
        internal string OnValue { get; }
    }

    public class OptionDouble
    {
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
        {
            CurrentValue = initialValue;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public double CurrentValue { get; set; }
        internal double LowerLimit { get; }
        internal double UpperLimit { get; }
    }

    public class GetOption : GetBaseClass
    {
        private readonly List<(string Name, object Option)> _options = new();

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            _options.Add((englishName, toggleValue));
            return _options.Count;
        }

        public int AddOptionDouble(string englishName, ref OptionDouble numberValue)
        {
            _options.Add((englishName, numberValue));
            return _options.Count;
        }

        /// <summary>
        /// An empty line gives Nothing; "Name" flips a toggle and "Name=Value" sets a toggle or a
        /// number, each giving Option.
        /// </summary>
        public GetResult Get()
        {
            while (true)
            {
                var shown = _options.Select(o => $"{o.Name}={(o.Option is OptionToggle t ? (t.CurrentValue ? t.OnValue : t.OffValue) : Prompt.Format(((OptionDouble)o.Option).CurrentValue))}");
                var line = Prompt.Ask($"{CommandPrompt} ( {string.Join("  ", shown)} )");
                if (line == null) return GetResult.Cancel;
                if (line.Length == 0)
                {
                    if (NothingAccepted) return GetResult.Nothing;
                    continue;
                }
                var parts = line.Split('=', 2);
                var option = _options.FirstOrDefault(o => Prompt.Is(parts[0].Trim(), o.Name)).Option;
                string? value = parts.Length > 1 ? parts[1].Trim() : null;
                if (option is OptionToggle toggle && (value == null || Prompt.Is(value, toggle.OffValue) || Prompt.Is(value, toggle.OnValue)))
                {
                    toggle.CurrentValue = value == null ? !toggle.CurrentValue : Prompt.Is(value, toggle.OnValue);
                    return GetResult.Option;
                }
                if (option is OptionDouble number && value != null && Prompt.TryParse(value, out double d) && d >= number.LowerLimit && d <= number.UpperLimit)
                {
                    number.CurrentValue = d;
                    return GetResult.Option;
                }
                Console.WriteLine(option is OptionDouble limits
                    ? $"{parts[0].Trim()} must be a number from {Prompt.Format(limits.LowerLimit)} to {Prompt.Format(limits.UpperLimit)}."
                    : $"Unknown option or value: {line}");
            }
        }
    }
}
