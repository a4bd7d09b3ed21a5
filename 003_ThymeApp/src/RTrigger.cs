using System;
using System.Linq;
using static ThymeApp.Utils;

namespace ThymeApp
{
    // K E Y S
    public class RTrigger : IComparable<RTrigger>
    {
        /// <summary>
        /// Types ending in Input treat the key as the longer text and the input as the fragment
        /// being matched.
        /// </summary>
        public enum KeyType
        {
            InputStartsWithKeyWord,       // Key is the first complete word in the input
            InputStartsWithKey,           // Input starts with this key
            InputContainsKey,             // Input contains this key anywhere
            InputMatchesKey,              // Input is the same as this key (trimmed)
            KeyStartsWithInput,           // This key starts with the input, used for autocomplete
            KeyContainsInput,             // This key contains the input, used for autocomplete
            Any
        }

        // What makes this trigger run
        public KeyType type;
        // If multiple keys trigger, the one with the most priority runs
        public RPriority priority;
        // If this group is nonzero and has multiple triggers, only the one with the highest priority in this group runs even if its input is trimmed
        public int group;

        // If this trigger should simply run its key and defer logic for the other keyboard triggers and the input
        public bool isAsync;

        // The string this trigger looks for in the input
        public string key = "";

        
        // Default parameters
        public RTrigger()
        {
            // With type Any this default trigger matches every input. Group stays 0, which means
            // ungrouped.
            key = "";
            type = KeyType.Any;
            priority = RPriority.Normal;
            isAsync = false;
        }      

        // Costumisable parameters
        public RTrigger(string key, KeyType type = KeyType.InputStartsWithKeyWord, RPriority priority = RPriority.Normal, int group = 0, bool isAsync = false)
        {
            this.key = key;
            this.type = type;
            this.priority = priority;
            this.group = group;
            this.isAsync = isAsync;
        }


        // Returns true if the inputString triggers this key
        public bool IsTriggered(string inputString)
        {
            // Any returns before the input is examined, so even null or empty input triggers it.
            if (type == KeyType.Any)
            {
                // Always returns true
                return true;
            }

            // The input string contains the key
            if (type == KeyType.InputContainsKey)
            {
                if (StringContains(inputString, key))
                {
                    return true;
                }
            }
            // The first word is the key-word
            if (type == KeyType.InputStartsWithKeyWord)
            {
                if (StartsWithWord(inputString, key))
                {
                    return true;
                }
            }
            // The inputString begins with this key
            if (type == KeyType.InputStartsWithKey)
            {
                // A null input throws here. Only Any and the null-guarded checks get past a null
                // input.
                if (inputString.StartsWith(key, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            // The input is equal to this key but we still trim initial whitespace
            if (type == KeyType.InputMatchesKey)
            {
                if (StringTrimmedSimilar(inputString, key))
                {
                    return true;
                }
            }
            // This KEY starts with the input - used for autocompleting things
            // For example a 'close' trigger could autocomplete the word 'close' when typing CLO
            if (type == KeyType.KeyStartsWithInput)
            {
                // An empty input matches every key here, because any string starts with the empty
                // string.
                if (key != null && key.StartsWith(inputString, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            // This KEY contains the input - used for autocompleting things
            // For example a 'close' trigger could autocomplete the word 'close' when typing LOS
            if (type == KeyType.KeyContainsInput)
            {
                if (StringContains(key, inputString))
                {
                    return true;
                }
            }

            // Each type is tested only by its own branch. A failed check falls through to false.
            return false;
        }

        // Returns the 'trimmed' string, which means removing the key itself from the input
        // This is so that keyword triggers like "web" cannot be triggered by the input "website www.some.website.com", for example
        // It is the responsibility of this trigger's methods to get rid of the 'appropriate' whitespace at the start of this input
        private string GetTrimmedInput(string inputString)
        {
            return TrimInitialWord(inputString, key);
        }

        public int CompareTo(RTrigger other)
        {
            // Sorts higher priorities first: priority 3 against 1 gives 1 - 3 = -2, so this
            // trigger comes before the other.
            return (int)other.priority - (int)priority;
        }        
    }
}
