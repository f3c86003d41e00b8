/*
 * Scope expressions are values a scope can plot, read from and written back to single dump tokens.
 * ReadDump turns a token into either a reference to one scoped value of a circuit element or a
 * numeric constant. Dump writes the matching token, using the element's position in the element
 * list. Eval returns the current value, and ToString supplies the display title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Circuit {
	public abstract class ScopeExpression {
        public abstract double Eval(double time);
        public string Title {
            get { return ToString(); }
        }
        /// <summary>
        /// Any token it cannot use gives null, and parse failures or an out-of-range element index
        /// are caught and logged. For example, "E3.1" refers to the element at index 3, value index
        /// 1.
        /// </summary>
        public static ScopeExpression ReadDump(StringTokenizer st, List<CircuitElm> elms) {
            try {
                string t = st.nextToken();

                // is it a number or a scope expression?
                double val = 0;
                if (t.StartsWith("E") && t.Contains(".")) { // E12.3 format
                    int dot = t.IndexOf('.');
                    int elm = int.Parse(t.Substring(1, dot - 1));
                    int idx = int.Parse(t.Substring(dot + 1));
                    CircuitElm ce = elms[elm];
                    // The value index must be one the element reports as scopable, or no reference
                    // is made.
                    if (ce.CanScope(idx)) {
                        return new ScopeValueRef(elms[elm], idx);
                    } else {
                        Log.Error("Bad value index {0} on {1}", idx, ce);
                        return null;
                    }
                } else if (double.TryParse(t, out val)) {
                    return new ScopeConst(val);
                } else {
                    return null;
                }
            } catch (Exception e) {
                Log.Error(e);
                return null;
            }
        }
        public abstract string Dump(List<ScopeTrack> tracks, List<CircuitElm> elms);
        public abstract IEnumerable<CircuitElm> Elements { get; }
        public abstract bool UsesElement(CircuitElm elm);
	}

    public class ScopeConst : ScopeExpression {
        /// <summary>
        /// The text is cached once, so Dump and ToString always give the same string.
        /// </summary>
        double _value;
        string _valueText;

        public ScopeConst(double val) {
            _value = val;
            _valueText = val.ToString();
        }

        public override double Eval(double time) {
            return _value;
        }

        public override string Dump(List<ScopeTrack> tracks, List<CircuitElm> elms) {
            return _valueText;
        }

        public override IEnumerable<CircuitElm> Elements {
            get {
                return Enumerable.Empty<CircuitElm>();
            }
        }

        public override bool UsesElement(CircuitElm elm) {
            return false;
        }

        public override string ToString() {
            return _valueText;
        }
    }

    public class ScopeValueRef : ScopeExpression {
        public readonly CircuitElm Element;
        public readonly int ValueIndex;
        /// <summary>
        /// This is the element name the title was built from, so ToString can tell when the title
        /// is stale.
        /// </summary>
        string _titleName;
        string _title;

        public ScopeValueRef(CircuitElm elm, int index) {
            Element = elm;
            ValueIndex = index;
            UpdateTitle();
        }

        void UpdateTitle() {
            _titleName = Element.Name;
            _title = _titleName;
            try {
                if (_title.Length > 0) {
                    _title += ".";
                }
                // getInfo fills info lines and the value index picks one of them. Only the text
                // before '=' is kept, so an element named "R1" with the line "V = 5" gets the
                // title "R1.V". If an exception is thrown, it is logged and the title keeps
                // whatever was built before it.
                String[] arr = new String[100];
                Element.getInfo(arr);
                if (string.IsNullOrEmpty(arr[ValueIndex])) {
                    _title += "???";
                } else { // remove V = or such
                    _title += arr[ValueIndex].Split('=')[0].Trim();
                }
            } catch (Exception e) {
                Log.Error(e);
            }
        }

        public override string Dump(List<ScopeTrack> tracks, List<CircuitElm> elms) {
            int elm = elms.IndexOf(Element);
            // When the element is missing, IndexOf gives -1, and the token is still written as
            // "E-1." plus the value index.
            if (elm < 0) {
                Log.WriteLine("ELEMENT NO LONGER IN LIST " + Element);
            }
            return "E" + elm + "." + ValueIndex;
        }

        public override bool UsesElement(CircuitElm elm) {
            return Element == elm;
        }

        public override IEnumerable<CircuitElm> Elements {
            get {
                yield return Element;
            }
        }

        /// <summary>
        /// The time argument is not used; the value is the element's current scope value.
        /// </summary>
        public override double Eval(double time) {
            return Element.getScopeValue(ValueIndex);
        }

        public override string ToString() {
            // The title is rebuilt only when the element's name has changed since it was last
            // built.
            if (Element.Name != _titleName) {
                UpdateTitle();
            }
            return _title;
        }
    }
}
