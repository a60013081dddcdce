// Stand-in for ILCalc (controlflow/ilcalc, no package registry serves it): CalcContext<T>.Evaluate(string).
// Numbers (invariant '.'), + - * / % ^ (all left-associative; ^ binds tighter than unary minus), unary minus,
// brackets, a number or ')' before '(' multiplies; names and anything else are a syntax error. Only T = double is used.
using System;
using System.Globalization;

namespace ILCalc
{
    public sealed class CalcContext<T>
    {
        private string text;
        private int pos;

        /// <summary>
        /// The arguments are never read, since this stub parses no names; ILCalc binds them to the
        /// argument names declared on the context.
        /// </summary>
        public T Evaluate(string expression, params T[] arguments)
        {
            text = expression;
            pos = 0;
            double value = Sum();
            Skip();
            if (pos < text.Length) throw Error();
            return (T)(object)value;
        }

        private FormatException Error()
        {
            return new FormatException("Syntax error at " + pos + " in '" + text + "'");
        }

        private void Skip()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }

        private bool Next(char c)
        {
            Skip();
            if (pos < text.Length && text[pos] == c) { pos++; return true; }
            return false;
        }

        private double Sum()
        {
            double value = Product();
            while (true)
            {
                if (Next('+')) value += Product();
                else if (Next('-')) value -= Product();
                else return value;
            }
        }

        private double Product()
        {
            double value = Unary();
            while (true)
            {
                if (Next('*')) value *= Unary();
                else if (Next('/')) value /= Unary();
                else if (Next('%')) value %= Unary();
                else if (pos < text.Length && text[pos] == '(') value *= Unary();
                else return value;
            }
        }

        private double Unary()
        {
            return Next('-') ? -Unary() : Power();
        }

        private double Power()
        {
            double value = Primary();
            while (Next('^')) value = Math.Pow(value, Exponent());
            return value;
        }

        private double Exponent()
        {
            return Next('-') ? -Exponent() : Primary();
        }

        private double Primary()
        {
            if (Next('('))
            {
                double value = Sum();
                if (!Next(')')) throw Error();
                return value;
            }
            int start = pos;
            while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
            double number;
            if (!double.TryParse(text.Substring(start, pos - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
                throw Error();
            Skip();
            return number;
        }
    }
}
