/*
 * Turns a palette query into a calculator result. Normalize maps typographic signs, Russian and
 * English spoken arithmetic and decimal commas onto a small ASCII formula language. LooksLikeMath
 * then rejects text that is not plainly a formula, and a recursive-descent Parser evaluates the
 * rest. Parse failures surface as exceptions that TryCreate turns into no result. A surviving
 * value is rounded and formatted in the current culture, and activating the result copies that
 * text.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Jalvotia.Search;

public sealed class CalculatorProvider
{
    private const string CalculatorGlyph =
        "M7,2H17A2,2 0 0,1 19,4V20A2,2 0 0,1 17,22H7A2,2 0 0,1 5,20V4A2,2 0 0,1 7,2M7,4V8H17V4H7M7,12V14H9V12H7M11,12V14H13V12H11M15,12V14H17V12H15M7,16V18H9V16H7M11,16V18H13V16H11M15,16V18H17V16H15Z";

    public SearchResult? TryCreate(string query)
    {
        // Normalization runs before the gate, so "сколько будет 2 плюс 2?" loses its '?' and
        // filler words and reaches LooksLikeMath as " 2 + 2".
        string expression = Normalize(query);
        if (!LooksLikeMath(expression))
            return null;

        try
        {
            double value = new Parser(expression).Evaluate();
            // NaN comes from cases the parser does not throw on, such as sqrt of a negative number
            // or mod(5,0); pow(0,-1) gives infinity.
            if (double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e15)
                return null;

            string text = Format(value);
            return new SearchResult
            {
                Title = text,
                Subtitle = expression,
                Category = "Калькулятор",
                Glyph = CalculatorGlyph,
                Score = 2000,
                CopyText = text,
                Activate = () => App.CopyText(text)
            };
        }
        catch (FormatException)
        {
            return null;
        }
        catch (DivideByZeroException)
        {
            // Only the '/' operator throws this; any other zero divisor ends up as NaN or infinity
            // and is rejected above.
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// These names may be called without parentheses, and their presence makes digit input count as
    /// math without an operator; callers lowercase before lookup.
    /// </summary>
    private static readonly HashSet<string> UnaryFunctions = new(StringComparer.Ordinal)
    {
        "sqrt", "abs", "sin", "cos", "tan", "ln", "log", "round", "floor", "ceil", "ceiling"
    };

    private static string Normalize(string query)
    {
        // Typographic minus and dashes become '-', and × and ÷ become '*' and '/'. Trailing '=',
        // '?', spaces and no-break spaces are dropped, so "2+2=" evaluates.
        string result = query.Replace('−', '-').Replace('–', '-').Replace('—', '-')
            .Replace('×', '*').Replace('÷', '/')
            .Trim().TrimEnd('=', '?', ' ', '\u00a0');

        result = result.Any(char.IsLetter) ? ReplaceWords(result) : result;
        return NormalizeDecimalComma(result);
    }

    // Если в выражении нет функций с несколькими аргументами, запятая между цифрами
    // читается как десятичный разделитель: `0,25` становится `0.25`.
    private static string NormalizeDecimalComma(string text)
    {
        if (!text.Contains(',')) return text;
        // In min, max, pow and mod a comma separates arguments, so any of these names leaves every
        // comma untouched: "max(1,5)" keeps two arguments, while "1,5+2" becomes "1.5+2".
        if (text.Contains("min(", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("max(", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("pow(", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("mod(", StringComparison.OrdinalIgnoreCase))
            return text;

        var result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            // Only a comma with an ASCII digit on each side converts; "1, 5" keeps its comma.
            if (ch == ',' && i > 0 && i + 1 < text.Length && char.IsAsciiDigit(text[i - 1]) &&
                char.IsAsciiDigit(text[i + 1]))
                result.Append('.');
            else
                result.Append(ch);
        }

        return result.ToString();
    }

    // Длинные фразы заменяются раньше коротких, чтобы «в квадрате» не превратилось в «^ квадрате».
    private static readonly (Regex Pattern, string Replacement)[] WordRules = BuildWordRules();

    private static string ReplaceWords(string text)
    {
        // Each rule rewrites the output of the ones before it; "20 процентов от 50" becomes "20 %*
        // 50", which evaluates as 0.2*50 = 10.
        foreach (var (pattern, replacement) in WordRules)
            text = pattern.Replace(text, replacement);
        return text;
    }

    /// <summary>
    /// Array order is the precedence: multiword phrases first, then filler words that are erased,
    /// then single words.
    /// </summary>
    private static (Regex, string)[] BuildWordRules() => new (string, string)[]
    {
        ("умножить на", "*"), ("помножить на", "*"), ("умноженное на", "*"),
        ("разделить на", "/"), ("поделить на", "/"), ("делить на", "/"),
        ("multiplied by", "*"), ("divided by", "/"),
        ("square root of", "sqrt"), ("квадратный корень из", "sqrt"),
        ("корень квадратный из", "sqrt"), ("корень из", "sqrt"),
        ("to the power of", "^"), ("в степени", "^"), ("в степень", "^"),
        ("в квадрате", "^2"), ("в кубе", "^3"),
        ("процентов от", "%*"), ("процента от", "%*"), ("процент от", "%*"), ("percent of", "%*"),
        ("сколько будет", ""), ("сколько", ""), ("посчитай", ""), ("вычисли", ""),
        ("what is", ""), ("what's", ""), ("calculate", ""),
        ("плюс", "+"), ("plus", "+"), ("прибавить", "+"),
        ("минус", "-"), ("minus", "-"), ("вычесть", "-"), ("отнять", "-"),
        ("умножить", "*"), ("помножить", "*"), ("times", "*"), ("multiply", "*"),
        ("разделить", "/"), ("поделить", "/"), ("делить", "/"), ("divide", "/"),
        ("процентов", "%"), ("процента", "%"), ("процент", "%"), ("percent", "%"),
        ("power", "^"), ("squared", "^2"), ("cubed", "^3"), ("в", "^"),
        ("корень", "sqrt"), ("модуль", "abs"), ("синус", "sin"), ("косинус", "cos"),
        ("тангенс", "tan"), ("логарифм", "log"), ("округлить", "round"),
        ("пи", "pi"), ("остаток", "mod")
    }.Select(rule => (BuildWordPattern(rule.Item1), rule.Item2)).ToArray();

    private static Regex BuildWordPattern(string phrase)
    {
        // Пробел внутри фразы совпадает с любым количеством пробельных символов.
        string formatted = string.Join(@"\s+", phrase.Split(' ').Select(Regex.Escape));
        // The lookarounds block matches inside a longer word or next to a digit or underscore, so
        // "в" never matches inside "вычесть"; IgnoreCase lets "Плюс" and "PLUS" match.
        return new Regex(@"(?<![\p{L}\p{N}_])" + formatted + @"(?![\p{L}\p{N}_])",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }

    private static bool LooksLikeMath(string expression)
    {
        if (expression.Length == 0 || expression.Length > 160) return false;

        bool hasDigit = false, hasOperator = false;
        foreach (char ch in expression)
        {
            if (char.IsAsciiDigit(ch)) { hasDigit = true; continue; }
            if ("+-*/^%()".Contains(ch)) { hasOperator = true; continue; }
            // Any other character rejects the query, including a Cyrillic letter left after word
            // replacement or an inner tab, since only the plain space is allowed.
            if (char.IsAsciiLetter(ch) || ch == '.' || ch == ',' || ch == ' ') continue;
            return false;
        }

        // "sqrt 16" passes through a function name, while "16" alone or "pi" without a digit does
        // not.
        if (hasDigit && !hasOperator) hasOperator = ContainsUnaryFunction(expression);
        return hasDigit && hasOperator;
    }

    private static bool ContainsUnaryFunction(string expression)
    {
        int start = -1;
        // The loop runs one past the end so that a letter run closing the string is still checked;
        // runs are compared whole, so "sqrtx" does not count.
        for (int i = 0; i <= expression.Length; i++)
        {
            bool letter = i < expression.Length && char.IsAsciiLetter(expression[i]);
            if (letter)
            {
                start = start < 0 ? i : start;
                continue;
            }
            if (start >= 0)
            {
                if (UnaryFunctions.Contains(expression[start..i].ToLowerInvariant()))
                    return true;
                start = -1;
            }
        }

        return false;
    }

    private static string Format(double value)
    {
        // Rounding to ten decimals hides binary noise: 0.1+0.2 shows as 0.3.
        double rounded = Math.Round(value, 10);
        if (rounded == 0) rounded = 0; // отрицательный ноль не выглядит как 0.
        double magnitude = Math.Abs(rounded);
        // Magnitudes from 1e12 upward or below 1e-9 use ten significant digits and print in
        // exponent form, such as 1E+12. Others print fixed, with at most ten decimals and no
        // trailing zeros.
        return magnitude is >= 1e12 or > 0 and < 1e-9
            ? rounded.ToString("G10", System.Globalization.CultureInfo.CurrentCulture)
            : rounded.ToString("0.##########", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Precedence from loosest to tightest is + and -, then * and /, then the unary sign, then ^,
    /// then numbers, names and parentheses. _index is the only state, so one instance evaluates one
    /// string once.
    /// </summary>
    private sealed class Parser(string text)
    {
        private int _index;

        public double Evaluate()
        {
            double result = ParseExpression();
            SkipSpaces();
            // Leftover input is an error, so "2 3" or a stray ')' gives no result rather than a
            // partial value.
            if (_index != text.Length) throw new FormatException();
            return result;
        }

        private double ParseExpression()
        {
            double value = ParseTerm();
            while (true)
            {
                SkipSpaces();
                // The loop folds terms left to right: 10-2-3 = 5.
                if (Match('+')) value += ParseTerm();
                else if (Match('-')) value -= ParseTerm();
                else return value;
            }
        }

        private double ParseTerm()
        {
            double value = ParseUnary();
            while (true)
            {
                SkipSpaces();
                if (Match('*')) value *= ParseUnary();
                else if (Match('/'))
                {
                    double divisor = ParseUnary();
                    if (divisor == 0) throw new DivideByZeroException();
                    value /= divisor;
                }
                else return value;
            }
        }

        private double ParseUnary()
        {
            SkipSpaces();
            // The sign is parsed outside ^, so -2^2 = -4.
            if (Match('-')) return -ParseUnary();
            if (Match('+')) return ParseUnary();
            return ParsePower();
        }

        private double ParsePower()
        {
            double value = ParsePrimary();
            SkipSpaces();
            // The exponent goes through ParseUnary, which may take a sign and recurses into
            // ParsePower, making ^ right-associative: 2^3^2 = 512, and 2^-1 = 0.5.
            if (Match('^')) value = Math.Pow(value, ParseUnary());
            return value;
        }

        private double ParsePrimary()
        {
            SkipSpaces();
            if (_index >= text.Length) throw new FormatException();

            char ch = text[_index];
            if (ch == '(')
            {
                _index++;
                double value = ParseExpression();
                SkipSpaces();
                if (!Match(')')) throw new FormatException();
                return value;
            }
            if (char.IsAsciiDigit(ch) || ch == '.') return ParseNumber();
            if (char.IsAsciiLetter(ch)) return ParseIdentifier();
            throw new FormatException();
        }

        private double ParseNumber()
        {
            int start = _index;
            while (_index < text.Length && (char.IsAsciiDigit(text[_index]) || text[_index] == '.')) _index++;

            // Digits and dots are taken together, so "1.2.3" fails here. The invariant culture
            // fits because decimal commas are already dots.
            if (!double.TryParse(text[start.._index], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double value))
                throw new FormatException();

            // Знак процента сразу после числа означает одну сотую: 20% = 0.2.
            SkipSpaces();
            // Percent scales only this number: "50+10%" evaluates to 50.1.
            if (Match('%')) value /= 100;
            return value;
        }

        private double ParseIdentifier()
        {
            int start = _index;
            while (_index < text.Length && char.IsAsciiLetter(text[_index])) _index++;
            string name = text[start.._index].ToLowerInvariant();

            SkipSpaces();
            if (!Match('('))
            {
                if (UnaryFunctions.Contains(name)) // «sqrt 16» читается естественнее, чем «sqrt(16)».
                {
                    // The argument is one unary-level operand, so "sqrt 16 + 9" is 13 and "sqrt
                    // 2^4" is 4.
                    return Apply(name, [ParseUnary()]);
                }
                // Other bare names must be pi or e; "min 1" without parentheses throws.
                return name switch
                {
                    "pi" => Math.PI,
                    "e" => Math.E,
                    _ => throw new FormatException()
                };
            }

            List<double> values = [];
            // Empty parentheses pass no arguments, which every function in Apply rejects, as does
            // any constant written with parentheses, such as "pi()".
            if (!Peek(')'))
            {
                do
                {
                    values.Add(ParseExpression());
                    SkipSpaces();
                } while (Match(','));
            }

            if (!Match(')')) throw new FormatException();
            return Apply(name, values);
        }

        private static double Apply(string name, List<double> args)
        {
            // One-argument functions throw unless exactly one value was given, and the
            // two-argument ones fall to the throwing default unless exactly two were.
            double One() => args.Count == 1 ? args[0] : throw new FormatException();
            // log is base 10 and ln is natural. round uses Math.Round's default to-even midpoint
            // rule, so round 2.5 gives 2. mod is the C# remainder, whose sign follows the first
            // argument: mod(-7,3) = -1.
            return name switch
            {
                "sqrt" => Math.Sqrt(One()),
                "abs" => Math.Abs(One()),
                "sin" => Math.Sin(One()),
                "cos" => Math.Cos(One()),
                "tan" => Math.Tan(One()),
                "ln" => Math.Log(One()),
                "log" => Math.Log10(One()),
                "round" => Math.Round(One()),
                "floor" => Math.Floor(One()),
                "ceil" or "ceiling" => Math.Ceiling(One()),
                "min" when args.Count == 2 => Math.Min(args[0], args[1]),
                "max" when args.Count == 2 => Math.Max(args[0], args[1]),
                "pow" when args.Count == 2 => Math.Pow(args[0], args[1]),
                "mod" when args.Count == 2 => args[0] % args[1],
                _ => throw new FormatException()
            };
        }

        private bool Match(char ch)
        {
            if (_index < text.Length && text[_index] == ch) { _index++; return true; }
            return false;
        }

        private bool Peek(char ch) => _index < text.Length && text[_index] == ch;

        private void SkipSpaces()
        {
            while (_index < text.Length && char.IsWhiteSpace(text[_index])) _index++;
        }
    }
}
