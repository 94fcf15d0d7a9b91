/*
 * Checks that a string holds exactly one well-formed JSON value without building any objects:
 * Verify either returns or throws InvalidDataException. A recursive-descent scanner moves one
 * shared position through the text. Value dispatches on the first non-space character to the
 * object, array, string, literal or number reader, and Verify then requires that only whitespace
 * remains.
 */
using System;
using System.IO;

namespace Elrirex.Rdb
{
    public sealed class StrictJson
    {
        private readonly String source; private Int32 position;
        private StrictJson(String value) { source = value; }
        private static void Fail() { throw new InvalidDataException("Invalid or truncated JSON."); }
        /// <summary>
        /// Only space, tab, CR and LF count as whitespace, matching the JSON grammar.
        /// </summary>
        private void Space() { while (position < source.Length && (source[position] == ' ' || source[position] == '\t' || source[position] == '\r' || source[position] == '\n')) position++; }
        private Boolean Take(Char value) { Space(); if (position < source.Length && source[position] == value) { position++; return true; } return false; }
        private void Expect(Char value) { if (!Take(value)) Fail(); }
        private void String()
        {
            Expect('"'); Boolean closed = false;
            while (position < source.Length)
            {
                // Raw control characters below 0x20 are rejected inside strings, and reaching the
                // end without a closing quote fails.
                Char c = source[position++]; if (c == '"') { closed = true; break; } if (c < 0x20) Fail();
                if (c == '\\')
                {
                    if (position >= source.Length) Fail(); c = source[position++];
                    if (c == 'u') for (Int32 i = 0; i < 4; i++) { if (position >= source.Length) Fail(); c = source[position++]; if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) Fail(); }
                    else if (c != '"' && c != '\\' && c != '/' && c != 'b' && c != 'f' && c != 'n' && c != 'r' && c != 't') Fail();
                }
            }
            if (!closed) Fail();
        }
        private Boolean Digit() { return position < source.Length && source[position] >= '0' && source[position] <= '9'; }
        private void Digits() { if (!Digit()) Fail(); while (Digit()) position++; }
        private void Number()
        {
            if (position < source.Length && source[position] == '-') position++;
            // A leading 0 ends the integer part, so "012" reads only "0" and the following "1"
            // then fails the enclosing Expect or the final length check.
            if (position < source.Length && source[position] == '0') position++; else Digits();
            if (position < source.Length && source[position] == '.') { position++; Digits(); }
            if (position < source.Length && (source[position] == 'e' || source[position] == 'E')) { position++; if (position < source.Length && (source[position] == '+' || source[position] == '-')) position++; Digits(); }
        }
        private void Literal(String value)
        {
            foreach (Char c in value) if (position >= source.Length || source[position++] != c) Fail();
        }
        private void Value(Int32 depth)
        {
            // Every nested object or array adds one level, and nesting past 64 levels fails. Any
            // unrecognized first character goes to Number, which fails unless it is '-' or a
            // digit.
            if (depth > 64) Fail(); Space(); if (position >= source.Length) Fail(); Char c = source[position];
            if (c == '{')
            {
                position++;
                if (Take('}')) return;
                do { String(); Expect(':'); Value(depth + 1); } while (Take(','));
                Expect('}');
            }
            else if (c == '[')
            {
                position++;
                if (Take(']')) return;
                do { Value(depth + 1); } while (Take(','));
                Expect(']');
            }
            else if (c == '"') String();
            else if (c == 't') Literal("true");
            else if (c == 'f') Literal("false");
            else if (c == 'n') Literal("null");
            else Number();
        }
        public static void Verify(String source)
        {
            // Null input or input longer than 16 Mi characters is rejected before any scanning.
            if (source == null || source.Length > 16 * 1024 * 1024) Fail();
            StrictJson parser = new StrictJson(source); parser.Value(0); parser.Space();
            if (parser.position != source.Length) Fail();
        }
    }
}
