using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ThymeApp
{
    /// <summary>
    /// Answers typed arithmetic ("2+3*4", "sqrt(16)", "10!") and unit or currency conversions
    /// ("5 km to mi", "20 eur to usd") with one reply whose title is the result. A plain number, or
    /// text that does not evaluate, gets no reply.
    /// </summary>
    public class ReactionCalculator : ReactionBase
    {
        // Built before the base constructor runs, so it exists for every call the base makes.
        private readonly ExpressionEvaluator evaluator = new ExpressionEvaluator();

        public override void Init()
        {
            DisplayName = "Calculator";
            DisplayDescription = "Math calculations and unit conversions.";
            InternalName = "calculator";
        }

        /// <summary>
        /// Currency conversions resolve once the daily rates are in; until then only units do.
        /// </summary>
        public override void Load()
        {
            CurrencyRates.RefreshInBackground();
        }

        public override void UpdateTriggers()
        {
            SetTriggers(new RTrigger { priority = RPriority.High });
        }

        protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
            evaluator.useCommaAsDecimalMark = ((ReactionCalculatorPrefs)Prefs).UseCommaAsDecimalMark;
            string result = Calculate(evaluator, inputString, CurrencyRates.Rates);
            if (result != null)
            {
                // The expression is the subtext, which Magnify gives back; the result is the
                // payload that Select copies.
                targetList.Add(new RReply(result, inputString.Trim(), ReactionIcon, activeTrigger.priority, result, this, RAction.Select | RAction.Focus) { regulateWithUsagePriorities = false });
            }
        }

        /// <summary>
        /// The result text for the input: a conversion ("3.106855961 mi") or the value of the
        /// expression, written with the evaluator's decimal mark; null for a plain number or an
        /// input that does not evaluate.
        /// </summary>
        internal static string Calculate(ExpressionEvaluator evaluator, string input, IReadOnlyDictionary<string, double> currencyPerEur)
        {
            // Without a digit there is nothing to calculate: "e" or "pi" alone are the start of a name.
            if (string.IsNullOrWhiteSpace(input) || !input.Any(char.IsDigit) || evaluator.IsJustANumber(input.Trim()))
                return null;
            if (UnitConverter.TryConvert(input, evaluator, currencyPerEur, out double value, out string unit))
            {
                string number = value.ToString(CultureInfo.InvariantCulture);
                return (evaluator.useCommaAsDecimalMark ? number.Replace('.', ',') : number) + " " + unit;
            }
            return evaluator.EvaluateWithFormat(input, out string result) ? result : null;
        }

        public override bool Select(RReply reply)
        {
            Utils.CopyToClipboard(reply.payload as string);
            return true;
        }

        public override List<RFocusFunction> Focus(RReply reply)
        {
            string payload = reply.payload as string;
            List<RFocusFunction> functions = new List<RFocusFunction>();
            functions.Add(new RFocusFunction("Paste", new EventDelegate(nameof(Utils.SimulatePaste), typeof(Utils), new object[] { payload })));
            functions.Add(new RFocusFunction("Copy to Clipboard", new EventDelegate(nameof(Utils.CopyToClipboard), typeof(Utils), new object[] { payload })));
            return functions;
        }

        public override string Magnify(RReply reply)
        {
            return reply.subText;
        }

        protected override IRControlPanel CreateControlPanel()
        {
            return new ReactionCalculatorCP(this);
        }

        protected override RPrefsBase CreatePrefs()
        {
            return new ReactionCalculatorPrefs();
        }

        public override void OnPrefChanged(string propertyName)
        {
        }
    }
}
