using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
//
// JSON string generation for the --json output
//
namespace FileAuthorityDesigner.Lib
{
    //
    // JSON string generation
    //
    // ---- Spec ----
    // String: escapes \" \\ \n \r \t \b \f, and as Unicode escapes the other control characters below U+0020, <, >, &, U+2028 and U+2029.
    // ---- /Spec ----
    //
    internal sealed class JsonText
    {
        private readonly StringBuilder m_sb = new StringBuilder();
        // One entry per open object or array: true while nothing has been written in it yet.
        private readonly Stack<bool> m_first = new Stack<bool>();
        /// <summary>
        /// Set by Name and cleared by the next Separate.
        /// </summary>
        private bool m_afterName = false;   // A value or an opening bracket right after a name; it does not use ','

        public override string ToString() { return this.m_sb.ToString(); }

        // Open the object as a value (within the array, or the root value of the text).
        public JsonText BeginObject() { Separate(); m_sb.Append('{'); m_first.Push(true); return this; }
        /// <summary>
        /// The caller must pair Begin and End. Pop on an empty stack throws
        /// InvalidOperationException.
        /// </summary>
        public JsonText EndObject() { m_first.Pop(); m_sb.Append('}'); return this; }

        // Open the array as a value (within the array, or the root value of the text).
        public JsonText BeginArray() { Separate(); m_sb.Append('['); m_first.Push(true); return this; }
        public JsonText EndArray() { m_first.Pop(); m_sb.Append(']'); return this; }

        // The name (key) of the next value, for an object.
        public JsonText Name(string strName)
        { Separate(); AppendString(strName); m_sb.Append(':'); m_afterName = true; return this; }

        // Text value.
        public JsonText Value(string strValue) { Separate(); if (null == strValue) { m_sb.Append("null"); } else { AppendString(strValue); } return this; }

        // Integer value.
        public JsonText Value(long nValue) { Separate(); m_sb.Append(nValue.ToString(CultureInfo.InvariantCulture)); return this; }

        // Boolean value.
        public JsonText Value(bool IsValue) { Separate(); m_sb.Append(IsValue ? "true" : "false"); return this; }

        // name/value pair (object member).
        public JsonText Property(string strName, string strValue) { return Name(strName).Value(strValue); }
        public JsonText Property(string strName, long nValue) { return Name(strName).Value(nValue); }
        public JsonText Property(string strName, bool IsValue) { return Name(strName).Value(IsValue); }

        // The member holding a string array.
        public JsonText StringArray(string strName, IEnumerable<string?> values)
        {
            Name(strName).BeginArray();
            // A null entry is written as JSON null through Value(string).
            foreach (string? v in values) { Value(v!); }
            return EndArray();
        }

        // Separator of the next value. After a name, it is just writing the value (no ','); otherwise if it is not the first item put ','.
        private void Separate()
        {
            // The value right after a name takes no comma, and the flag is consumed here.
            if (m_afterName) { m_afterName = false; return; }
            if (m_first.Count == 0) { return; }     // Root value
            // The first item only flips the top entry to false. E.g. BeginArray, Value(1),
            // Value(2), EndArray gives [1,2].
            if (m_first.Peek()) { m_first.Pop(); m_first.Push(false); return; }
            m_sb.Append(',');
        }

        // String token. Escapes the control characters (less than U+0020), <, >, &, and the line separators U+2028, U+2029 in Unicode escape.
        private void AppendString(string strValue)
        {
            m_sb.Append('"');
            foreach (char c in strValue)
            {
                switch (c)
                {
                    case '"': m_sb.Append("\\\""); continue;
                    case '\\': m_sb.Append("\\\\"); continue;
                    case '\n': m_sb.Append("\\n"); continue;
                    case '\r': m_sb.Append("\\r"); continue;
                    case '\t': m_sb.Append("\\t"); continue;
                    case '\b': m_sb.Append("\\b"); continue;
                    case '\f': m_sb.Append("\\f"); continue;
                }
                if (c < 0x20 || c == '<' || c == '>' || c == '&' || c == 0x2028 || c == 0x2029)
                { m_sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); }
                else
                { m_sb.Append(c); }
            }
            m_sb.Append('"');
        }
    }
}
