/*
 * Validates a whole string as exactly one JSON value by recursive descent, without building any
 * objects. Every parser shares the text and a single index cursor, and each one advances the
 * cursor past what it accepts. Validate skips whitespace, parses one value and then requires that
 * only whitespace remains. Any mismatch throws InvalidDataException carrying the one-based
 * position of the cursor. Beyond plain syntax it rejects a value nested inside 24 or more
 * containers and any repeated property name within one object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AeroLTPlus.Core
{
    internal sealed class JsonShape
    {
        string text;
        int index;
        /// <summary>
        /// Past the end this yields '\0', which no parser accepts, so truncated input fails with a
        /// positioned error rather than an index exception.
        /// </summary>
        char Now => this.index < this.text.Length ? this.text[this.index] : '\0';

        JsonShape(string text) => this.text = text;

        internal static void Validate(string value)
        {
            var document = new JsonShape(value);
            document.Whitespace();
            document.Value(0);
            document.Whitespace();
            // Only JSON whitespace may follow the value; for "1 2" the cursor stops at the 2 and
            // this throws.
            if (document.index != value.Length) throw document.Bad("Expected end of document");
        }

        void Value(int depth)
        {
            // Every container adds one level: in [[1]] the 1 is parsed at depth 2, so any value
            // sitting inside 24 nested containers is rejected.
            if (depth >= 24) throw Bad("Too deeply nested");
            Whitespace();
            switch (Now)
            {
            case '{': Object(depth + 1); break;
            case '[': Array(depth + 1); break;
            case '"': String(); break;
            case 't': Literal("true"); break;
            case 'f': Literal("false"); break;
            case 'n': Literal("null"); break;
            // Any other character, including '\0' at the end, falls to Number, whose digit check
            // reports "Expected a JSON value".
            default: Number(); break;
            }
        }

        void Object(int depth)
        {
            Require('{');
            Whitespace();
            if (Take('}')) return;
            var names = new HashSet<string>(StringComparer.Ordinal);
            do
            {
                Whitespace();
                // String consumes both quotes, so for "ab" starting at position i the cursor ends
                // at i + 4, and the raw name starts at i + 1 and is 2 characters long.
                int start = index + 1;
                String();
                string name = text.Substring(start, index - start - 1);
                if (name.IndexOf('\\') >= 0) name = UnescapeKey(name);
                if (!names.Add(name)) throw Bad("Duplicate JSON property");
                Whitespace();
                Require(':');
                Value(depth);
                Whitespace();
            }
            while (Take(','));
            Require('}');
        }

        void Array(int depth)
        {
            Require('[');
            Whitespace();
            if (Take(']')) return;
            do { Value(depth); Whitespace(); } while (Take(','));
            Require(']');
        }

        void String()
        {
            Require('"');
            while (this.index < this.text.Length)
            {
                char value = this.text[this.index++];
                if (value == '"') return;
                // Raw characters below space must be escaped; escapes are checked only for form
                // here, not decoded.
                if (value < ' ') throw Bad("Control character inside a JSON string");
                if (value == '\\')
                {
                    char escape = Now;
                    if (escape == 'u')
                    {
                        index++;
                        for (int i = 0; i < 4; i++)
                        {
                            if (!Uri.IsHexDigit(Now)) throw Bad("Invalid Unicode escape");
                            index++;
                        }
                    }
                    else if (escape is not ('"' or '/' or '\\' or 'b' or 'f' or 'n' or 'r' or 't')) throw Bad("Invalid string escape");
                    else index++;
                }
            }
            throw Bad("Unclosed string");
        }

        static string UnescapeKey(string key)
        {
            var value = new StringBuilder(key.Length);
            for (int i = 0; i < key.Length; i++)
            {
                char current = key[i];
                if (current == '\\')
                {
                    current = key[++i];
                    if (current == 'u')
                    {
                        current = (char)Convert.ToInt32(key.Substring(i + 1, 4), 16);
                        i += 4;
                    }
                    else current = current switch
                    {
                        'b' => '\b',
                        'f' => '\f',
                        'n' => '\n',
                        'r' => '\r',
                        't' => '\t',
                        _ => current
                    };
                }
                value.Append(current);
            }
            return value.ToString();
        }

        /// <summary>
        /// A leading 0 is taken alone, so "01" parses as 0 and the stray 1 fails in the caller; a
        /// fraction or exponent must carry at least one digit, so "1." and "1e" throw.
        /// </summary>
        void Number()
        {
            Take('-');
            if (!Take('0')) Digits();
            if (Take('.')) Digits();
            if (Take('e') || Take('E'))
            {
                if (!Take('+')) Take('-');
                Digits();
            }
        }

        void Digits()
        {
            int start = index;
            while (Now is >= '0' and <= '9') index++;
            if (index == start) throw Bad("Expected a JSON value");
        }

        void Literal(string value)
        {
            // Matches one character at a time, so "tru" fails at its end; a following letter, as
            // in "truex", is left for the caller to reject.
            foreach (char character in value) Require(character);
        }

        void Whitespace()
        {
            while (Now is '\t' or '\n' or '\r' or ' ') index++;
        }

        bool Take(char c)
        {
            if (Now != c) return false;
            index++;
            return true;
        }

        void Require(char c)
        {
            if (!Take(c)) throw Bad($"Expected {c}");
        }

        /// <summary>
        /// The reported position is one-based and points at the cursor where parsing stopped.
        /// </summary>
        InvalidDataException Bad(string message) => new InvalidDataException($"{message} at JSON character {index + 1}.");
    }
}
