/*
 * A named list of values with a declared data type. The accessors convert whatever object sits at
 * the index, using the invariant culture. The stored DataType is not consulted by the accessors,
 * so the caller chooses the conversion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TQVaultData
{
    public enum VariableDataType { Integer = 0, Float = 1, StringVar = 2, Boolean = 3 }

    public class Variable
    {
        public string Name { get; }
        public VariableDataType DataType { get; }
        public List<object> Values { get; } = new List<object>();
        public int NumberOfValues => Values.Count;

        public Variable(string name, VariableDataType dataType)
        {
            Name = name;
            DataType = dataType;
        }

        /// <summary>
        /// Conversions use the invariant culture, so a float 1.5 reads back as "1.5" on any system
        /// locale. An index past the end throws.
        /// </summary>
        public string GetString(int index) => Convert.ToString(Values[index], CultureInfo.InvariantCulture);
        public int GetInt32(int index) => Convert.ToInt32(Values[index], CultureInfo.InvariantCulture);
        public float GetSingle(int index) => Convert.ToSingle(Values[index], CultureInfo.InvariantCulture);

        public override string ToString()
        {
            var parts = new string[Values.Count];
            for (int i = 0; i < parts.Length; i++) parts[i] = GetString(i);
            // Joins all values with semicolons: values 1, 2, 3 give "1;2;3", and an empty list
            // gives an empty string.
            return string.Join(";", parts);
        }
    }
}
