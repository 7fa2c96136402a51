// Stand-in for the Keystone settings library: add-ons register a page of rows (toggles, choices and
// sliders), on its simple or its advanced face, and read the rows' values; the player finds a row by
// its key and sets it.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Keystone
{
    public static class Kit
    {
        static readonly Dictionary<string, Mod> pages = new Dictionary<string, Mod>();

        // A new page under the name, in place of any page that had it.
        public static Mod Register(string name, string version, string about)
        {
            var page = new Mod { Name = name, Version = version, About = about };
            pages[name] = page;
            return page;
        }

        public static Mod Find(string name)
        {
            Mod page;
            return pages.TryGetValue(name, out page) ? page : null;
        }
    }

    public sealed class Mod
    {
        public string Name, Version, About;
        public readonly List<Row> Rows = new List<Row>();
        bool advanced;

        // The face the rows that follow go on.
        public void Advanced() { advanced = true; }
        public void Simple() { advanced = false; }

        public Row Row(string key) { return Rows.FirstOrDefault(r => r.Key == key); }

        T Add<T>(T row) where T : Row { row.Advanced = advanced; Rows.Add(row); return row; }

        public Toggle Toggle(string key, string label, bool value, string help)
        {
            return Add(new Toggle { Key = key, Label = label, Help = help, Value = value });
        }

        public Choice Choice(string key, string label, int index, string[] options, string help)
        {
            return Add(new Choice { Key = key, Label = label, Help = help, Options = options, Index = index });
        }

        public Slider Slider(string key, string label, float value, float min, float max, string unit, int decimals, string help)
        {
            return Add(new Slider(min, max) { Key = key, Label = label, Help = help, Unit = unit, Decimals = decimals, Value = value });
        }
    }

    public abstract class Row
    {
        public string Key, Label, Help;
        public bool Advanced;
        public abstract string Shown { get; }
        public override string ToString() { return Label + ": " + Shown + (Advanced ? " (advanced)" : ""); }
    }

    public sealed class Toggle : Row
    {
        public bool Value;
        public override string Shown { get { return Value ? "on" : "off"; } }
        public static implicit operator bool(Toggle row) { return row != null && row.Value; }
    }

    public sealed class Choice : Row
    {
        public string[] Options;
        int index;

        // Held to one of the options.
        public int Index { get { return index; } set { index = value < 0 ? 0 : value >= Options.Length ? Options.Length - 1 : value; } }
        public override string Shown { get { return Options[index]; } }
        public static explicit operator int(Choice row) { return row.index; }
    }

    public sealed class Slider : Row
    {
        public readonly float Min, Max;
        public string Unit;
        public int Decimals;
        float value;

        public Slider(float min, float max) { Min = min; Max = max; }

        // Held between the slider's ends.
        public float Value { get { return value; } set { this.value = value < Min ? Min : value > Max ? Max : value; } }
        public override string Shown { get { return value.ToString("F" + Decimals, CultureInfo.InvariantCulture) + Unit; } }
        public static implicit operator float(Slider row) { return row.value; }
    }
}
