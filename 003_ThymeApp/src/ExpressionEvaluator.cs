/*
 * Evaluates arithmetic expressions written as text, such as "2+3*sin(pi/2)" or "5!", and returns a
 * double. The constructor sorts the languageSymbols table into constants, unary functions, and
 * binary functions grouped by priority. Evaluate first normalizes the text in
 * StandardizeExpression, handling spaces, case, decimal mark, bracket balance and leading signs.
 * EvaluateStandardExpression then tokenizes it recursively: it splits at the loosest-binding
 * binary operator, evaluates both halves and combines them. When no operator remains, it applies a
 * unary function or returns a single value. Results are rounded to MaxDecimalDigits places, and
 * problems found by the checks are reported as a false return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace ThymeApp
{
    class ExpressionEvaluator
    {
        /// <summary>
        /// Evaluate rounds every successful result to this many decimal places, so sin(pi), which
        /// comes out near 1.2e-16, is returned as 0.
        /// </summary>
        const int MaxDecimalDigits = 10;

        /// <summary>
        /// Filled by OrganizeLanguage. A SortedDictionary keeps the priority keys ascending, so
        /// EvaluateStandardExpression tries priority 2 (+, -) before 3 (*, /, %) before 4 (^). The
        /// loosest-binding operator is therefore split first and evaluated last.
        /// </summary>
        SortedDictionary<int, List<ExpBinaryFunction>> binaryFunctions;
        List<ExpUnaryFunction> unaryFunctions;
        List<ExpConstant> constants;

        /// <summary>
        /// When true, input commas are read as decimal marks and EvaluateWithFormat writes a comma;
        /// when false, the period plays both roles. AdjustDecimalMark rewrites the other mark to
        /// "NNN", which no symbol matches, so such input then fails tokenization.
        /// </summary>
        public bool useCommaAsDecimalMark = true;

        /// <summary>
        /// The single symbol table: Tokenize matches text against it directly, and OrganizeLanguage
        /// sorts it into the typed lists. Binary entries carry a priority and associativity, and
        /// unary entries say whether the symbol follows its operand, which is true only for "!".
        /// Several spellings share one lambda, for example "+" and "plus".
        /// </summary>
        ExpSymbol[] languageSymbols = {
            new ExpConstant("pi", 3.14159265358979323846),
            new ExpConstant("e", 2.7182818284590452353602875),

            new ExpBinaryFunction("+", 2, true, (a, b) => {return a + b; }),
            new ExpBinaryFunction("plus", 2, true, (a, b) => {return a + b; }),
            new ExpBinaryFunction("-", 2, true, (a, b) => {return a - b; }),
            new ExpBinaryFunction("minus", 2, true, (a, b) => {return a - b; }),

            new ExpBinaryFunction("*", 3, true, (a, b) => {return a * b; }),
            new ExpBinaryFunction("dot", 3, true, (a, b) => {return a * b; }),
            new ExpBinaryFunction("/", 3, true, (a, b) => {return a / b; }),
            new ExpBinaryFunction("dividedby", 3, true, (a, b) => {return a / b; }),
            new ExpBinaryFunction("%", 3, true, (a, b) => {return a % b; }),
            new ExpBinaryFunction("mod", 3, true, (a, b) => {return a % b; }),

            new ExpBinaryFunction("^", 4, false, (a, b) => {return Math.Pow(a, b); }),

            new ExpUnaryFunction("log", (value) => { return Math.Log10(value); }, false),
            new ExpUnaryFunction("ln", (value) => { return Math.Log(value); }, false),
            new ExpUnaryFunction("!", (value) => { return value >= 1000 ? double.PositiveInfinity : Utils.factorial(value); }, true),
            new ExpUnaryFunction("abs", (value) => { return Math.Abs(value); }, false),

            new ExpUnaryFunction("sqrt", (value) => { return Math.Sqrt(value); }, false),
            new ExpUnaryFunction("rad", (value) => { return Math.Sqrt(value); }, false),

            new ExpUnaryFunction("sin", (value) => { return Math.Sin(value); }, false),
            new ExpUnaryFunction("cos", (value) => { return Math.Cos(value); }, false),
            new ExpUnaryFunction("tan", (value) => { return Math.Tan(value); }, false),

            new ExpUnaryFunction("acos", (value) => { return Math.Acos(value); }, false),
            new ExpUnaryFunction("arccos", (value) => { return Math.Acos(value); }, false),
            new ExpUnaryFunction("asin", (value) => { return Math.Asin(value); }, false),
            new ExpUnaryFunction("arcsin", (value) => { return Math.Asin(value); }, false),
            new ExpUnaryFunction("atan", (value) => { return Math.Atan(value); }, false),
            new ExpUnaryFunction("arctan", (value) => { return Math.Atan(value); }, false),

            new ExpUnaryFunction("sinh", (value) => { return Math.Sinh(value); }, false),
            new ExpUnaryFunction("cosh", (value) => { return Math.Cosh(value); }, false),
            new ExpUnaryFunction("tanh", (value) => { return Math.Tanh(value); }, false),

            new ExpUnaryFunction("exp", (value) => { return Math.Exp(value); }, false),
        };

        /// <summary>
        /// OrganizeLanguage must run before any evaluation, since the lookup lists it builds are
        /// null until then.
        /// </summary>
        public ExpressionEvaluator()
        {
            OrganizeLanguage();
        }

        /// <summary>
        /// Console helper that prints the expression, then either the evaluated result or FAIL.
        /// </summary>
        void Test(string expression)
        {
            StringBuilder exp = new StringBuilder(expression);
            Console.WriteLine("_________________________________________");
            Console.WriteLine(exp);

            double result;
            if (Evaluate(expression, out result))
            {
                Console.WriteLine("SUCCESS!");
                Console.WriteLine("Result is " + result);
            }
            else
            {
                Console.WriteLine("FAIL");
            }
        }
        /// <summary>
        /// Partitions languageSymbols by runtime type. Binary functions that share a priority go
        /// into one list, created the first time that priority is seen; their order inside the list
        /// follows the table.
        /// </summary>
        private void OrganizeLanguage()
        {
            constants = new List<ExpConstant>();
            unaryFunctions = new List<ExpUnaryFunction>();
            binaryFunctions = new SortedDictionary<int, List<ExpBinaryFunction>>();

            foreach (ExpSymbol s in languageSymbols)
            {
                if (s is ExpConstant)
                {
                    constants.Add(s as ExpConstant);
                }
                else if (s is ExpUnaryFunction)
                {
                    unaryFunctions.Add(s as ExpUnaryFunction);
                }
                else if (s is ExpBinaryFunction)
                {
                    ExpBinaryFunction func = s as ExpBinaryFunction;
                    List<ExpBinaryFunction> symbols;
                    bool hasPriority = binaryFunctions.TryGetValue(func.Priority, out symbols);
                    if (!hasPriority)
                    {
                        symbols = new List<ExpBinaryFunction>();
                        binaryFunctions.Add(func.Priority, symbols);
                    }

                    symbols.Add(func);
                }
            }

            binaryFunctions.OrderBy(x => x.Key);
        }

        /// <summary>
        /// Copies the input into a builder that StandardizeExpression edits in place, then
        /// evaluates the normalized text and rounds the result.
        /// </summary>
        public bool Evaluate(string expression, out double result)
        {
            StringBuilder exp = new StringBuilder(expression);
            result = 0;
            if (StandardizeExpression(exp))
            {
                if (EvaluateStandardExpression(exp.ToString(), out result))
                {
                    result = Math.Round(result, MaxDecimalDigits);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Evaluates, then formats the double with the invariant culture, whose decimal mark is a
        /// period, and swaps that period for the configured mark: 2.5 becomes "2,5" when
        /// useCommaAsDecimalMark is true. result stays null on failure.
        /// </summary>
        public bool EvaluateWithFormat(string expression, out string result)
        {
            double output = 0;
            result = null;
            if (Evaluate(expression, out output))
            {
                result = AdjustDecimalMark(new StringBuilder(output.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator, useCommaAsDecimalMark ? "," : ".").ToString();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Edits the caller's builder in place, since StringBuilder.Replace returns the same
        /// instance. Returns false only when a closing bracket appears before its opener. Steps:
        /// remove spaces, lower-case, convert the decimal mark to a period, append missing closing
        /// parentheses, then put a 0 before signs that have no left operand.
        /// </summary>
        private bool StandardizeExpression(StringBuilder exp)
        {
            exp = exp.Replace(" ", "");
            string temp = exp.ToString().ToLowerInvariant();
            exp.Clear();
            exp.Append(temp);

            exp = AdjustDecimalMark(exp, useCommaAsDecimalMark? "," : ".", ".");
            // All three bracket kinds share one counter, so "(1]" counts as balanced; a negative
            // count means a closer with no opener, as in ")1(".
            int openedBrackets = 0;
            for (int i = 0; i < exp.Length; i++)
            {
                if (isOpenBracket(exp[i]))
                {
                    openedBrackets++;
                }
                else if (isCloseBracket(exp[i]))
                {
                    openedBrackets--;
                }
                if (openedBrackets < 0)
                {
                    return false;
                }
            }
            // Unclosed openers are closed at the end, so "2*(3+4" becomes "2*(3+4)".
            while(openedBrackets > 0)
            {
                exp.Append(')');
                openedBrackets--;
            }

            // A + or - at the start or right after "(" gets a 0 in front so it parses as a binary
            // operator: "-(-3)" becomes "0-(0-3)". After the insert, the sign sits at i+1 behind
            // the new 0, so it is not handled twice. Signs after "[" or "{" or after another
            // operator get no 0.
            for (int i = 0; i < exp.Length; i++)
            {
                if (exp[i] == '+' || exp[i] == '-')
                {
                    if (i == 0 || exp[i - 1] == '(')
                    {
                        exp.Insert(i, '0');
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Wraps the whole text as one subexpression token so the list overload tokenizes it on
        /// entry.
        /// </summary>
        private bool EvaluateStandardExpression(string expression, out double result)
        {
            Token t = new TokenSubExpression(expression);
            List<Token> tokens = new List<Token>();
            tokens.Add(t);

            return EvaluateStandardExpression(tokens, out result);
        }
        /// <summary>
        /// Recursive core. A one-token list is re-tokenized first with its outer brackets stripped,
        /// so subexpressions and single values are expanded only when reached. It then looks for a
        /// binary operator, trying priorities from loosest to tightest, and splits the list there.
        /// Otherwise at most two tokens may remain: a unary function with its operand, or a single
        /// value.
        /// </summary>
        private bool EvaluateStandardExpression(List<Token> expTokens, out double result)
        {
            result = 0;
            if (expTokens.Count == 1)
            {
                // The out argument replaces the local list, leaving the caller's list untouched.
                if (!Tokenize(expTokens[0].Exp, out expTokens))
                {
                    return false;
                }
            }

            // Stops at the first priority level with a match, so in "1+2*3" the "+" is chosen and
            // the "*" stays inside the right half.
            int positionOfBinaryFunction = -1;
            for (int i = 0; i < binaryFunctions.Keys.Count && positionOfBinaryFunction < 0; i++)
            {
                List<ExpBinaryFunction> symbols = binaryFunctions[binaryFunctions.Keys.ElementAt(i)];
                positionOfBinaryFunction = FindBinaryFunctionToken(expTokens, symbols);
            }
            if (positionOfBinaryFunction >= 0)
            {
                // An operator at either end has no operand on one side, as in "*3", and fails.
                if (positionOfBinaryFunction > 0 && positionOfBinaryFunction < expTokens.Count - 1)
                {
                    double value, valueRight;
                    // Example "8-3-2": the last "-" is chosen, the left part [8,-,3] gives 5 and
                    // the right part [2] gives 2, so the result is 3.
                    if (EvaluateStandardExpression(expTokens.GetRange(0, positionOfBinaryFunction), out value) &&
                        EvaluateStandardExpression(expTokens.GetRange(positionOfBinaryFunction + 1, expTokens.Count - positionOfBinaryFunction - 1), out valueRight))
                    {
                        result = (expTokens[positionOfBinaryFunction] as TokenBinaryFunction).RelativeFunction.EvalFunction(value, valueRight);
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
                else
                {
                    return false;
                }
            }

            //If the expression could not be simplified and there are more than 2 tokens left, there is an error and the operation cannot be completed.
            if (expTokens.Count > 2)
            {
                return false;
            }

            //Once all binary expressions are solved, we should have something like (sin) (546) (!), and we need to calculate this expression.
            int positionOfUnaryFunction = FindUnaryFunctionToken(expTokens, unaryFunctions);
            // Example "5!": tokens are [5, !], and the search from the right finds "!" at index 1,
            // so the first branch applies. Example "sin(0)": tokens are [sin, (0)] with the
            // function at index 0, so the else branch applies.
            if (positionOfUnaryFunction >= 0)
            {
                // Every shape except a function in front of one operand lands here; only a postfix
                // function in second place is evaluated, and all other shapes fail.
                if (!(positionOfUnaryFunction == 0 && expTokens.Count == 2))
                {
                    if (expTokens.Count == 2 && (expTokens[1] as TokenUnaryFunction).RelativeFunction.SymbolGoesToTheRight)
                    {
                        Token functionOperand = expTokens[0];
                        Token function = expTokens[1];
                        if (functionOperand is TokenValue)
                        {
                            result = (function as TokenUnaryFunction).RelativeFunction.EvalFunction((functionOperand as TokenValue).Value);
                            return true;
                        }
                        else if (functionOperand is TokenSubExpression)
                        {
                            // A bracketed operand is evaluated recursively first, as in "(2+3)!",
                            // which gives 120.
                            List<Token> tokens = new List<Token>();
                            tokens.Add(functionOperand);
                            if (EvaluateStandardExpression(tokens, out result))
                            {
                                result = (function as TokenUnaryFunction).RelativeFunction.EvalFunction(result);
                                return true;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    return false;
                }
                else
                {
                    Token function = expTokens[0];
                    Token functionOperand = expTokens[1];
                    // A bare number operand is accepted only for a prefix function, so "!5" fails
                    // here. A bracketed operand, as in "sin(0)" or "!(5)", is evaluated
                    // recursively whatever the function's side.
                    if (functionOperand is TokenValue && !(function as TokenUnaryFunction).RelativeFunction.SymbolGoesToTheRight)
                    {
                        result = (function as TokenUnaryFunction).RelativeFunction.EvalFunction((functionOperand as TokenValue).Value);
                        return true;
                    }
                    else if (functionOperand is TokenSubExpression)
                    {
                        List<Token> tokens = new List<Token>();
                        tokens.Add(functionOperand);
                        if (EvaluateStandardExpression(tokens, out result))
                        {
                            result = (function as TokenUnaryFunction).RelativeFunction.EvalFunction(result);
                            return true;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            //If none of the previous statements got the job done, the expression is invalid. Unless the is only one TokenValue left, in that case we can evalute the expression and return the result.
            if (expTokens.Count > 1 || !(expTokens[0] is TokenValue))
            {
                return false;
            }
            else
            {
                // A lone value, either a number or a constant such as pi, is the base case of the
                // recursion.
                result = (expTokens[0] as TokenValue).Value;
                return true;
            }
        }
        /// <summary>
        /// Applies the configured decimal mark conversion, then tries an invariant-culture parse
        /// with NumberStyles.Any, which also accepts signs, exponents and surrounding whitespace.
        /// With commas as the mark, "1,5" becomes "1.5" and returns true.
        /// </summary>
        public bool IsJustANumber(string expression)
        {
            //If it can be parsed to a double, it's just a number
            StringBuilder exp = new StringBuilder(expression);
            exp = AdjustDecimalMark(exp, useCommaAsDecimalMark ? "," : ".", ".");
            expression = RemoveSurrondingBrackets(exp.ToString());
            double result = 0;
            if (double.TryParse(exp.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Returns the index of a matching operator token, or -1. The whole level's direction is
        /// taken from its first entry, so all operators at one priority must share associativity.
        /// Left-associative levels take the rightmost match so the left side is grouped first;
        /// right-associative levels take the leftmost, so "2^3^2" splits as 2^(3^2) = 512.
        /// </summary>
        private int FindBinaryFunctionToken(List<Token> tokens, List<ExpBinaryFunction> symbols)
        {
            if(symbols[0].LeftAssociative)
            {
                //Left associative functions such as +,-,   should be evaluated from Right to Left.
                for (int i = tokens.Count - 1; i >= 0; i--)
                {
                    foreach (ExpBinaryFunction s in symbols)
                    {
                        if (tokens[i].Exp == s.SymbolString)
                        {
                            return i;
                        }
                    }
                }
            }
            else
            {
                //Right associative functions such as ^ should be evaluated from Left to Right .
                for (int i = 0; i < tokens.Count; i++)
                {
                    foreach (ExpBinaryFunction s in symbols)
                    {
                        if (tokens[i].Exp == s.SymbolString)
                        {
                            return i;
                        }
                    }
                }
            }

            //If none of the tokens was found, return a fail result.
            return -1;
        }
        /// <summary>
        /// Swaps the written mark for the output mark. The other mark of the comma/period pair is
        /// first replaced by "NNN" so it cannot be mistaken for the target: with commas written,
        /// "1,5+2.3" becomes "1.5+2NNN3". Returns the same builder it was given, edited in place.
        /// </summary>
        public StringBuilder AdjustDecimalMark(StringBuilder exp, string writtenDecimalMark, string outputDecimalMark)
        {
            string decimalMarkToChange = ",";
            if (writtenDecimalMark == ",")
            {
                decimalMarkToChange = ".";
            }
            exp.Replace(decimalMarkToChange, "NNN");
            exp.Replace(writtenDecimalMark, outputDecimalMark);
            return exp;
        }
        /// <summary>
        /// Returns the index of the rightmost token whose text names a unary function, or -1.
        /// </summary>
        private int FindUnaryFunctionToken(List<Token> tokens, List<ExpUnaryFunction> symbols)
        {
            for (int i = tokens.Count -1; i >= 0; i--)
            {
                foreach (ExpUnaryFunction s in symbols)
                {
                    if (tokens[i].Exp == s.SymbolString)
                    {
                        return i;
                    }
                }
            }

            //If none of the tokens was found, return a fail result.
            return -1;
        }

        /// <summary>
        /// Returns the first table entry with this text whose runtime type passes the
        /// IsAssignableFrom check against T, or null if none does.
        /// </summary>
        T GetSymbolData<T>(string symbolString) where T : ExpSymbol
        {
            foreach (ExpSymbol symbol in languageSymbols)
            {
                if (symbolString == symbol.SymbolString && symbol.GetType().IsAssignableFrom(typeof(T)))
                {
                    return (T)symbol;
                }
            }
            return null;
        }

        /// <summary>
        /// Splits one level of text into tokens. A bracketed group becomes one subexpression token
        /// that keeps its brackets, a run of digits and periods becomes a value, and any other text
        /// is matched against the symbol table. Nested groups stay unparsed until later recursive
        /// calls. Returns false on empty text, an unparsable number or unknown text.
        /// </summary>
        private bool Tokenize(string exp, out List<Token> tokens)
        {
            tokens = new List<Token>();

            // Strips brackets that wrap the whole text, so "(2+3)" tokenizes as [2, +, 3] rather
            // than as one group again.
            exp = RemoveSurrondingBrackets(exp);

            if (string.IsNullOrWhiteSpace(exp))
            {
                return false;
            }

            StringBuilder buffer = new StringBuilder();
            for (int i = 0; i < exp.Length;)
            {
                buffer.Clear();
                if (isOpenBracket(exp[i]))
                {
                    buffer.Append(exp[i]);
                    // Counts nesting so the group ends at its matching closer rather than at the
                    // first one.
                    int openedBracketsCount = 1;
                    i++;
                    while (openedBracketsCount > 0)
                    {
                        buffer.Append(exp[i]);
                        if (isOpenBracket(exp[i]))
                        {
                            openedBracketsCount++;
                        }
                        else if (isCloseBracket(exp[i]))
                        {
                            openedBracketsCount--;
                        }
                        i++;
                    }
                    Token t = new TokenSubExpression(buffer.ToString());
                    tokens.Add(t);
                }
                else if (isNumber(exp[i]) || isDecimalPoint(exp[i]))
                {
                    while (i < exp.Length && (isNumber(exp[i]) || isDecimalPoint(exp[i])))
                    {
                        buffer.Append(exp[i]);
                        i++;
                    }

                    double value;
                    // A run such as "1.2.3" fails to parse and rejects the whole expression.
                    if (!double.TryParse(buffer.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                    {
                        return false;
                    }

                    Token t = new TokenValue(buffer.ToString(), value);
                    tokens.Add(t);
                }
                else
                {
                    bool hasSymbol;
                    ExpSymbol symbol = null;
                    // Greedy match: the buffer grows while some symbol equals it or starts with
                    // it, and the last exact match is kept. For "sinh2", "sin" matches exactly,
                    // "sinh" matches again and "sinh2" matches nothing, so the symbol is sinh and
                    // the digit starts the next token.
                    do
                    {
                        hasSymbol = false;
                        buffer.Append(exp[i]);

                        foreach (ExpSymbol s in languageSymbols)
                        {
                            if (s.SymbolString == buffer.ToString() )
                            {
                                hasSymbol = true;
                                symbol = s;
                            }
                            else if(s.SymbolString.StartsWith(buffer.ToString()))
                            {
                                hasSymbol = true;
                            }
                        }

                        if (hasSymbol)
                        {
                            i++;
                        }
                    } while (hasSymbol && i < exp.Length);

                    // No exact match at all, as for "x", means unknown text.
                    if(symbol == null)
                    {
                        return false;
                    }
                    else
                    {
                        Token t;
                        if (symbol is ExpConstant)
                        {
                            // Constants become value tokens, so pi behaves exactly like a typed
                            // number.
                            t = new TokenValue(symbol.SymbolString, (symbol as ExpConstant).Value);
                        }
                        else if (symbol is ExpBinaryFunction)
                        {
                            t = new TokenBinaryFunction(symbol.SymbolString, symbol as ExpBinaryFunction);
                        }
                        else if (symbol is ExpUnaryFunction)
                        {
                            t = new TokenUnaryFunction(symbol.SymbolString, symbol as ExpUnaryFunction);
                        }
                        else
                        {
                            return false;
                        }
                        tokens.Add(t);
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Removes outer bracket pairs only when the first opener closes at the very end. The scan
        /// returns as soon as the depth falls back to 0 early: in "(1)+(2)" that happens at the
        /// first ")", so the text is kept. "((3))" is reduced to "3" over two passes.
        /// </summary>
        private string RemoveSurrondingBrackets(string exp)
        {
            while(exp.Length > 1 && isOpenBracket(exp[0]) && isCloseBracket(exp[exp.Length - 1]))
            {
                int openedBrackets = 0;
                for (int i = 0; i < exp.Length - 2; i++)
                {
                    if (isOpenBracket(exp[i]))
                    {
                        openedBrackets++;
                    }
                    else if (isCloseBracket(exp[i]))
                    {
                        openedBrackets--;
                    }
                    if (openedBrackets == 0)
                    {
                        return exp;
                    }
                }
                exp = exp.Substring(1, exp.Length - 2);
            }
            return exp;
        }
        
        /// <summary>
        /// All three bracket styles are interchangeable throughout the evaluator.
        /// </summary>
        private bool isOpenBracket(char c)
        {
            return c == '(' || c == '[' || c == '{';
        }
        private bool isCloseBracket(char c)
        {
            return c == ')' || c == ']' || c == '}';
        }
        private bool isNumber(char c)
        {
            return Char.IsDigit(c);
        }
        /// <summary>
        /// Only the period counts, because the decimal mark has already been converted to one by
        /// this stage.
        /// </summary>
        private bool isDecimalPoint(char c)
        {
            return c == '.';
        }

        #region classes

        /// <summary>
        /// Tokens keep their source text in Exp; operator and function lookups compare this text
        /// with a symbol's SymbolString rather than checking token types.
        /// </summary>
        abstract class Token
        {
            public string Exp { get; protected set; }
            protected Token() { }
        }
        /// <summary>
        /// Holds bracketed text, brackets included, that is still to be tokenized.
        /// </summary>
        class TokenSubExpression : Token
        {
            public TokenSubExpression(string exp)
            {
                Exp = exp;
            }
        }
        class TokenFunction : Token
        {
            public TokenFunction() : base() { }
        }
        class TokenUnaryFunction : TokenFunction
        {
            public ExpUnaryFunction RelativeFunction
            {
                get;
                protected set;
            }

            public TokenUnaryFunction(string exp, ExpUnaryFunction relativeFunction)
            {
                Exp = exp;
                RelativeFunction = relativeFunction;
            }
        }
        class TokenBinaryFunction : TokenFunction
        {
            public ExpBinaryFunction RelativeFunction
            {
                get;
                protected set;
            }

            public TokenBinaryFunction(string exp, ExpBinaryFunction relativeFunction)
            {
                Exp = exp;
                RelativeFunction = relativeFunction;
            }
        }
        /// <summary>
        /// A number or constant, already converted to its double value.
        /// </summary>
        class TokenValue : Token
        {
            public double Value { get; protected set; }
            public TokenValue(string exp, double value)
            {
                Exp = exp;
                Value = value;
            }
        }

        abstract class ExpSymbol
        {
            public string SymbolString { get; protected set; }
            protected ExpSymbol() { }
        }
        class ExpConstant : ExpSymbol
        {
            public double Value { get; protected set; }
            public ExpConstant(string symbol, double value)
            {
                SymbolString = symbol;
                Value = value;
            }
        }
        abstract class ExpFunction: ExpSymbol
        {
            protected ExpFunction() : base() { }
        }
        /// <summary>
        /// Priority orders the splitting: a lower number binds more loosely and is split first. The
        /// table uses 2 for addition and subtraction, 3 for multiplication, division and remainder,
        /// and 4 for power.
        /// </summary>
        class ExpBinaryFunction : ExpFunction
        {
            public delegate double EvaluateBinaryFunc(double a, double b);
            public EvaluateBinaryFunc EvalFunction { get; protected set; }
            public int Priority { get; protected set; }
            public bool LeftAssociative { get; protected set; }
            public ExpBinaryFunction(string symbol, int priority, bool isLeftAssociative, EvaluateBinaryFunc function)
            {
                SymbolString = symbol;
                Priority = priority;
                LeftAssociative = isLeftAssociative;
                EvalFunction = function;
            }
        }
        /// <summary>
        /// SymbolGoesToTheRight marks a postfix function such as "!"; all others are written before
        /// their operand. The constructor parameter defaults to false.
        /// </summary>
        class ExpUnaryFunction : ExpFunction
        {
            public delegate double EvaluateUnaryFunc(double a);
            public EvaluateUnaryFunc EvalFunction { get; protected set; }
            public bool SymbolGoesToTheRight { get; protected set; }

            public ExpUnaryFunction(string symbol, EvaluateUnaryFunc function, bool isSymbolAtTheRightOfTheNumber = false)
            {
                SymbolString = symbol;
                EvalFunction = function;
                SymbolGoesToTheRight = isSymbolAtTheRightOfTheNumber;
            }
        }
        #endregion
    }
}
