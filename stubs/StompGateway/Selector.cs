// Stand-in for the STOMP gateway (a test server, not product code): a plain evaluator of the JMS
// selector subset: comparisons of properties and JMS headers with string, number and boolean
// literals, AND, OR, NOT and parentheses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace StompGateway
{
    class Selector
    {
        private static readonly Regex Token = new Regex(@"\s*('([^']|'')*'|<>|<=|>=|[=<>()]|[0-9]+(\.[0-9]+)?|[A-Za-z_$][A-Za-z0-9_$]*)");

        private readonly List<string> _tokens = new List<string>();
        private int _at;
        private Func<string, object> _lookup;

        public Selector(string text)
        {
            int at = 0;
            while (at < text.Length && text.Substring(at).Trim().Length > 0)
            {
                Match match = Token.Match(text, at);
                if (!match.Success || match.Index != at) throw new ArgumentException("Bad selector: " + text);
                _tokens.Add(match.Groups[1].Value);
                at += match.Length;
            }
        }

        public bool Matches(Func<string, object> lookup)
        {
            _lookup = lookup;
            _at = 0;
            return Or() as bool? == true;
        }

        private string Peek()
        {
            return _at < _tokens.Count ? _tokens[_at] : null;
        }

        private bool Take(string word)
        {
            if (Peek() != null && string.Equals(Peek(), word, StringComparison.OrdinalIgnoreCase)) { _at++; return true; }
            return false;
        }

        // Three-valued logic: null is unknown.
        private object Or()
        {
            object left = And();
            while (Take("OR"))
            {
                object right = And();
                left = left as bool? == true || right as bool? == true ? true : (left == null || right == null ? null : (object)false);
            }
            return left;
        }

        private object And()
        {
            object left = Not();
            while (Take("AND"))
            {
                object right = Not();
                left = left as bool? == false || right as bool? == false ? false : (left == null || right == null ? null : (object)true);
            }
            return left;
        }

        private object Not()
        {
            if (Take("NOT"))
            {
                object value = Not();
                return value == null ? null : (object)!(bool)value;
            }
            return Comparison();
        }

        private object Comparison()
        {
            object left = Primary();
            string op = Peek();
            if (op == "=" || op == "<>" || op == "<" || op == ">" || op == "<=" || op == ">=")
            {
                _at++;
                object right = Primary();
                if (left == null || right == null) return null;
                int order = left is double && right is double ? ((double)left).CompareTo((double)right)
                    : left is string && right is string ? string.CompareOrdinal((string)left, (string)right)
                    : left.Equals(right) ? 0 : int.MinValue;
                if (order == int.MinValue) return op == "<>";
                switch (op)
                {
                    case "=": return order == 0;
                    case "<>": return order != 0;
                    case "<": return order < 0;
                    case ">": return order > 0;
                    case "<=": return order <= 0;
                    default: return order >= 0;
                }
            }
            return left;
        }

        private object Primary()
        {
            string token = _tokens[_at++];
            if (token == "(")
            {
                object value = Or();
                Take(")");
                return value;
            }
            if (token.StartsWith("'")) return token.Substring(1, token.Length - 2).Replace("''", "'");
            if (char.IsDigit(token[0])) return double.Parse(token, CultureInfo.InvariantCulture);
            if (string.Equals(token, "TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(token, "FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            return _lookup(token);
        }
    }
}
