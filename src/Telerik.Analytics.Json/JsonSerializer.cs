/*
 * Builds JSON text in one StringBuilder through chained calls, with _hasValue deciding where
 * commas go. Callers open and close objects themselves and add properties in between, and ToString
 * returns the text so far. For example, BeginObject, AddProperty("a", 1), AddProperty("b",
 * (string)null), AddProperty("c", true), EndObject gives {"a":1,"c":true}.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Telerik.Analytics.Json
{
    // Writes JSON text in one pass; a property with a null value is left out
    internal class JsonSerializer
    {
        private readonly StringBuilder _sb = new StringBuilder();
        /// <summary>
        /// True after a complete value or member, so the next one is preceded by a comma; it is
        /// reset once the comma is written or a name or bracket opens.
        /// </summary>
        private bool _hasValue;

        public JsonSerializer BeginObject()
        {
            Separate();
            _sb.Append('{');
            return this;
        }

        public JsonSerializer BeginObject(string name)
        {
            AddName(name);
            return BeginObject();
        }

        public JsonSerializer EndObject()
        {
            _sb.Append('}');
            _hasValue = true;
            return this;
        }

        public JsonSerializer AddValue(string value)
        {
            Separate();
            AddString(value);
            _hasValue = true;
            return this;
        }

        public JsonSerializer AddProperty(string name, string value)
        {
            // A null string leaves the property out entirely, name included.
            return value == null ? this : AddName(name).AddValue(value);
        }

        public JsonSerializer AddProperty(string name, long value)
        {
            return AddRaw(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public JsonSerializer AddProperty(string name, bool value)
        {
            return AddRaw(name, value ? "true" : "false");
        }

        public JsonSerializer AddProperty(string name, double value)
        {
            // The round-trip format with the invariant culture keeps a dot as the decimal mark and
            // every digit needed to read the same double back.
            return AddRaw(name, value.ToString("R", CultureInfo.InvariantCulture));
        }

        public JsonSerializer AddProperty(string name, IJsonSerializable value)
        {
            if (value != null)
            {
                AddName(name);
                value.JsonSerialize(this);
            }
            return this;
        }

        /// <summary>
        /// Items are written back to back, and each one sets _hasValue when done, so commas fall
        /// between items but not before the first. A null list leaves the property out, while an
        /// empty one gives [].
        /// </summary>
        public JsonSerializer AddProperty(string name, IEnumerable<IJsonSerializable> values)
        {
            if (values == null)
            {
                return this;
            }
            AddName(name);
            _sb.Append('[');
            foreach (var value in values)
            {
                value.JsonSerialize(this);
            }
            _sb.Append(']');
            _hasValue = true;
            return this;
        }

        /// <summary>
        /// Writes the properties as a nested object; items with a null value are dropped by the
        /// string overload.
        /// </summary>
        public JsonSerializer AddProperty(string name, Properties properties)
        {
            if (properties == null)
            {
                return this;
            }
            BeginObject(name);
            foreach (var item in properties.Items)
            {
                AddProperty(item.Key, item.Value);
            }
            return EndObject();
        }

        /// <summary>
        /// These skip the property for empty, false or zero values, keeping the text short.
        /// </summary>
        public JsonSerializer AddPropertyIfNotEmpty(string name, string value)
        {
            return string.IsNullOrEmpty(value) ? this : AddProperty(name, value);
        }

        public JsonSerializer AddPropertyIfNotFalse(string name, bool value)
        {
            return value ? AddProperty(name, true) : this;
        }

        public JsonSerializer AddPropertyIfNotZero(string name, long value)
        {
            return value == 0 ? this : AddProperty(name, value);
        }

        public JsonSerializer AddPropertyIfNotZero(string name, ulong value)
        {
            return value == 0 ? this : AddRaw(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return _sb.ToString();
        }

        private JsonSerializer AddName(string name)
        {
            Separate();
            AddString(name);
            _sb.Append(':');
            return this;
        }

        /// <summary>
        /// Numbers and booleans are written unquoted.
        /// </summary>
        private JsonSerializer AddRaw(string name, string raw)
        {
            AddName(name);
            _sb.Append(raw);
            _hasValue = true;
            return this;
        }

        // a comma goes between members and items, never after a name
        private void Separate()
        {
            if (_hasValue)
            {
                _sb.Append(',');
            }
            _hasValue = false;
        }

        private void AddString(string s)
        {
            _sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            _sb.AppendFormat("\\u{0:x4}", (int)c);
                        }
                        else
                        {
                            _sb.Append(c);
                        }
                        break;
                }
            }
            _sb.Append('"');
        }
    }
}
