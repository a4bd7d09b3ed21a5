/*
 * Answers text input that begins with "Convert" by parsing a number, a source base and a target
 * base out of the words. It then asks NumericBaseConvert to check and convert them, and turns the
 * outcome into one reply: the result, a length warning or a usage hint. Load must run before
 * Reply, because Reply looks up base names in the dictionary that Load builds. Selecting a result
 * reply copies its string payload to the clipboard, and focusing it offers paste and copy actions
 * on that same string.
 */
using System;
using System.Collections.Generic;

namespace ThymeApp {
    public class ReactionNumericConverter : ReactionBase {
        /// <summary>
        /// Maps lower-case base words to their radix, with "hex" and "hexadecimal" both mapping to
        /// 16; Reply lower-cases each word with ToLowerInvariant before looking it up.
        /// </summary>
        Dictionary<string, int> baseNames;
        public override void Init() {
            DisplayName = "Numeric Base Converter";
            DisplayDescription = "Convert from a numeric base to another.";
            InternalName = "numericBaseConverter";
        }

        public override void Load() {
            baseNames = new Dictionary<string, int>() {
                {"binary", 2},
                {"octal", 8},
                {"decimal", 10},
                {"hexadecimal", 16},
                {"hex", 16}
            };
        }

        public override void UpdateTriggers() {
            var ts = new RTrigger[] {
                new RTrigger("Convert", RTrigger.KeyType.InputStartsWithKeyWord, RPriority.Normal, 0, false)
            };
            // A single trigger with group 0 is registered, so Reply does not need to tell triggers
            // apart.
            SetTriggers(ts);
        }

        protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger) {
            var split = inputString.Split(' ');
            bool good = true;
            string number = null;
            // int.MinValue marks a base as not yet given, which lets a second "from" or "to" be
            // rejected as a duplicate.
            int from = int.MinValue;
            int to = int.MinValue;
            // Words that are not keywords are skipped, and the loop stops at the first error; for
            // example "convert 34 from octal to base 12" gives number "34", from 8 and to 12.
            for(int i = 0; i < split.Length && good; i++) {
                if(split[i].Equals("convert", StringComparison.InvariantCultureIgnoreCase)) {
                    if(number != null) {
                        good = false;
                    } else {
                        // The word after "convert" is taken as the number text with no checks
                        // here; a second "convert" or a missing word makes the input invalid.
                        i++;
                        if(i < split.Length) {
                            number = split[i];
                        } else {
                            good = false;
                        }
                    }
                } else if(split[i].Equals("from", StringComparison.InvariantCultureIgnoreCase)) {
                    if(from != int.MinValue) {
                        good = false;
                    } else {
                        i++;
                        if(i < split.Length) {
                            // The source base is either "base" followed by an integer or a name
                            // from baseNames; a bare integer after "from" is not accepted.
                            if(split[i].Equals("base", StringComparison.InvariantCultureIgnoreCase)) {
                                i++;
                                if(i >= split.Length || !int.TryParse(split[i], out from)) {
                                    good = false;
                                }
                            } else {
                                good = baseNames.TryGetValue(split[i].ToLowerInvariant(), out from);
                            }
                        } else {
                            good = false;
                        }
                    }
                } else if(split[i].Equals("to", StringComparison.InvariantCultureIgnoreCase)) {
                    if(to != int.MinValue) {
                        good = false;
                    } else {
                        i++;
                        if(i < split.Length) {
                            // The target base is tried first as a bare integer, then as a name,
                            // then as "base" followed by an integer.
                            if(!int.TryParse(split[i], out to)) {
                                if(!baseNames.TryGetValue(split[i].ToLowerInvariant(), out to)) {
                                    if(i < split.Length && split[i].Equals("base", StringComparison.InvariantCultureIgnoreCase)) {
                                        i++;
                                        if(i >= split.Length || !int.TryParse(split[i], out to)) {
                                            good = false;
                                        }
                                    }
                                }
                            }
                        } else {
                            good = false;
                        }
                    }
                }
            }
            // With no "from" clause the number is read as decimal, so "convert 255 to hex" uses 10
            // and 16.
            if(from == int.MinValue) {
                from = 10;
            }
            // CanConvert is called even after a parse error, and its answer is ANDed in, so it can
            // only turn a valid parse into an invalid one.
            good &= NumericBaseConvert.CanConvert(number, from, to);
            if(good) {
                // Inputs longer than 15 characters get a warning reply in place of a result, and
                // no conversion is run.
                if(number.Length > 15) {
                    targetList.Add(new RReply("The number must be shorter than 15 digits!", "i.e. convert 34 from octal to base 12",
                        Thyme.Images.GetLocalImage("numericBaseConverter"), activeTrigger.priority, this, RAction.None) { regulateWithUsagePriorities = false });
                    return;
                }
                string result = NumericBaseConvert.Convert(number, from, to);
                // The result string is both shown and stored as the payload that Select and Focus
                // read back.
                targetList.Add(new RReply("Result is " + result, "Select to copy on clipboard",
                    Thyme.Images.GetLocalImage("numericBaseConverter"), activeTrigger.priority, result, this, RAction.Custom) { regulateWithUsagePriorities = false });
            } else {
                // Any invalid input, including a missing number, falls through to this usage hint.
                targetList.Add(new RReply("Write any number to convert numeric base", "i.e. convert 34 from octal to base 12",
                    Thyme.Images.GetLocalImage("numericBaseConverter"), activeTrigger.priority, this, RAction.None) { regulateWithUsagePriorities = false });
            }
        }

        public override bool Select(RReply reply) {
            // The payload is read with an "as string" cast, so a non-string payload is passed on
            // as null.
            Utils.CopyToClipboard(reply.payload as string);
            return true;
        }

        public override List<RFocusFunction> Focus(RReply reply) {
            string payload = reply.payload as string;
            // Both focus actions are built as named static methods on Utils and carry the result
            // string as their only argument.
            EventDelegate copyFunction = new EventDelegate("CopyToClipboard", typeof(Utils), new object[] { payload });
            List<RFocusFunction> functions = new List<RFocusFunction>();
            functions.Add(new RFocusFunction("Paste", new EventDelegate("SimulatePaste", typeof(Utils), new object[] { payload })));
            functions.Add(new RFocusFunction("Copy to Clipboard", copyFunction));
            return functions;
        }

        protected override IRControlPanel CreateControlPanel() {
            return new ReactionNumericConverterCP(this);
        }
        public override void OnPrefChanged(string propertyName) { }
        protected override RPrefsBase CreatePrefs() { return null; }
    }
}
