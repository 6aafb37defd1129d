/*
 * Finds the integer value of one key in the top-level object by scanning the text once. It counts
 * brackets for depth and reads quoted strings whole, so brackets inside strings don't count.
 */
using System;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Json
{
    // Reads single values out of JSON text without building a document
    internal class JsonSimpleParser
    {
        private readonly string _json;

        public JsonSimpleParser(string json)
        {
            _json = json ?? string.Empty;
        }

        // Returns the number of a property of the top-level object
        public int GetObjectPropertyValue(string name, int defaultValue)
        {
            int depth = 0;
            int pos = 0;
            while (pos < _json.Length)
            {
                char c = _json[pos];
                if (c == '{' || c == '[')
                {
                    depth++;
                }
                else if (c == '}' || c == ']')
                {
                    depth--;
                }
                else if (c == '"')
                {
                    int close = FindClosingQuote(pos);
                    string key = _json.Substring(pos + 1, close - pos - 1);
                    pos = SkipWhitespace(close + 1);
                    // A string counts as a key only when a colon follows it, so a string value
                    // equal to the name is passed over, and depth 1 limits the match to the
                    // outermost object. In {"a":{"b":1},"b":-5}, the inner b sits at depth 2 and
                    // -5 is returned.
                    if (depth == 1 && key == name && pos < _json.Length && _json[pos] == ':')
                    {
                        int start = SkipWhitespace(pos + 1);
                        int stop = start;
                        // Only digits and minus signs are taken; a value like true gives an empty
                        // string, which parses to the default.
                        while (stop < _json.Length && (char.IsDigit(_json[stop]) || _json[stop] == '-'))
                        {
                            stop++;
                        }
                        return ParserUtil.ParseInt(_json.Substring(start, stop - start), defaultValue);
                    }
                    continue;
                }
                pos++;
            }
            return defaultValue;
        }

        // Returns the position of the closing quote, or the end of the text
        private int FindClosingQuote(int pos)
        {
            pos++;
            while (pos < _json.Length && _json[pos] != '"')
            {
                // A backslash skips the next character, so an escaped quote doesn't end the
                // string.
                pos += _json[pos] == '\\' ? 2 : 1;
            }
            return Math.Min(pos, _json.Length);
        }

        private int SkipWhitespace(int pos)
        {
            while (pos < _json.Length && char.IsWhiteSpace(_json[pos]))
            {
                pos++;
            }
            return pos;
        }
    }
}
