using System;
using System.Globalization;

namespace Circuit
{
    /// <summary>
    /// One editable setting of an element, the circuit or a scope. It is edited as a number
    /// (Value), or, when one of them is set, as a checkbox, a choice or free text; the inspector
    /// shows the first of checkbox, Choice and textf that is there. The owner reads it back in
    /// its SetEditValue by ValueIndex.
    /// </summary>
    public class EditInfo
    {
        public string Name { get; private set; }

        public double Value { get; set; }

        public double MinValue { get; private set; }
        public double MaxValue { get; private set; }
        public double Step { get; private set; }

        /// <summary>
        /// The key the owner's SetEditValue dispatches on; -1 on an element is its name.
        /// </summary>
        public int ValueIndex { get; set; }

        /// <summary>
        /// The heading the inspector groups this setting under.
        /// </summary>
        public string Section { get; set; }

        /// <summary>
        /// The owner that SetEditValue is sent to.
        /// </summary>
        public IEditable Circuit { get; set; }

        /// <summary>
        /// The element being edited, or null for the circuit's or a scope's settings.
        /// </summary>
        public CircuitElm Element { get; set; }

        public Choice Choice { get; set; }

        public TextField textf;

        public Checkbox checkbox;

        /// <summary>
        /// Set when changing this value changes which settings there are, so the editor must be
        /// built again.
        /// </summary>
        public bool NeedsNewDialog { get; set; }

        /// <summary>
        /// True unless SetDimensionless was called: the value is a physical quantity, shown with
        /// an SI prefix.
        /// </summary>
        public bool IsPhysical { get; private set; }

        /// <summary>
        /// The value is a whole number; an edited value is rounded.
        /// </summary>
        public bool IsIntegral { get; private set; }

        /// <summary>
        /// A setting edited as text or as a choice: set textf or Choice after this.
        /// </summary>
        public EditInfo(string name)
        {
            Name = name;
            IsPhysical = true;
        }

        public EditInfo(string name, double value)
            : this(name)
        {
            Value = value;
        }

        public EditInfo(string name, bool value)
            : this(name)
        {
            checkbox = new Checkbox(value);
        }

        public EditInfo(string name, double value, double minValue, double maxValue, double step)
            : this(name, value)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            Step = step;
        }

        public void SetIntegral()
        {
            IsIntegral = true;
        }

        public void SetDimensionless()
        {
            IsPhysical = false;
        }

        /// <summary>
        /// The value as the inspector shows it: the text, the chosen item, the checkbox state, or
        /// the number in the current culture, whole when integral and with an SI prefix when
        /// physical ("4.7k"). An Evaluator of the current culture reads a number back from it.
        /// </summary>
        public string ValueText
        {
            get
            {
                if (textf != null)
                    return textf.Text;
                if (Choice != null)
                    return Choice.SelectedItem;
                if (checkbox != null)
                    return checkbox.Checked ? "On" : "Off";

                var culture = CultureInfo.CurrentCulture;
                if (IsIntegral)
                    return Math.Round(Value).ToString(culture);
                if (IsPhysical)
                    return new Evaluator(culture).Print(Value);
                return Value.ToString(culture);
            }
        }
    }
}
