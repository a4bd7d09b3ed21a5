/*
 * Converts whole numbers written as digit strings between bases 2 and 36, using 0-9 then A-Z as
 * digits. Convert upper-cases the input, strips a leading minus, and checks bases and digits
 * through CanConvert. It then reads the digits into a long with ToNumber, writes them out in the
 * target base with ToDigits, and restores the minus. Invalid input throws a plain Exception.
 */
using System;
using System.Linq;

namespace ThymeApp
{
    static class NumericBaseConvert
    {
        static public int MaxBase { get { return digits.Length; } }
        /// <summary>
        /// A character's index in this array is its digit value.
        /// </summary>
        static char[] digits = new char[] //max base is 36, base 36 = 0-9+[A-Z]
        {  '0'  , '1', '2', '3', '4', '5', '6', '7', '8', '9',
           'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P','Q','R','S','T','U','V','W','X','Y','Z'};

        /// <summary>
        /// Upper-cases first, so "ff" is valid in base 16. Each remaining character must appear in
        /// the table at an index below the base: "1F" is valid in base 16, where F is 15, but not
        /// in base 15. A lone "-" passes, since nothing is left to check.
        /// </summary>
        static public bool IsValidNumber(string number, int numBase)
        {
            number = number.ToUpperInvariant();
            if (!IsValidBase(numBase) || string.IsNullOrWhiteSpace(number))
            {
                return false;
            }

            TrimMinusIfNegative(ref number);

            foreach (char c in number)
            {
                if (!digits.Contains(c) || Array.IndexOf(digits, c) >= numBase)
                {
                    return false;
                }
            }
            return true;
        }
        static public bool IsValidBase(int numBase)
        {
            return numBase > 1 && numBase <= MaxBase;

        }
        static public bool CanConvert(string number, int baseFrom, int baseTo)
        {
            return IsValidBase(baseFrom) && IsValidBase(baseTo) && IsValidNumber(number, baseFrom);
        }
        /// <summary>
        /// Because the minus is removed before CanConvert, a lone "-" reaches it as empty text and
        /// throws. Example: "-1F" from base 16 to base 2 gives "-11111".
        /// </summary>
        static public string Convert(string number, int baseFrom, int baseTo)
        {
            number = number.ToUpperInvariant();
            bool isNegative = TrimMinusIfNegative(ref number);

            if (CanConvert(number, baseFrom, baseTo))
            {
               return (isNegative ? "-" : "" ) + ToDigits(ToNumber(number.ToUpperInvariant(), baseFrom), baseTo);
            }
            else
            {
                throw new Exception("Invalid input!");
            }
        }

        /// <summary>
        /// Sums each digit times the base raised to its position from the right: "1F" in base 16 is
        /// 1*16 + 15*1 = 31.
        /// </summary>
        static private long ToNumber(string numberDigits, int numBase)
        {
            long number = 0;
            for (int i = 0; i < numberDigits.Length; i++)
            {
                long digit = Array.IndexOf(digits, numberDigits[i]);
                if (digit > numBase)
                {
                    throw new Exception("Number is not in valid in the given base.");
                }
                number += digit * (long) Math.Pow(numBase, numberDigits.Length - 1 - i);
            }

            return number;
        }
        /// <summary>
        /// Takes remainders by repeated division and prepends each as a digit: 31 in base 2 yields
        /// 1 five times, giving "11111". Zero yields "0".
        /// </summary>
        static private string ToDigits(long number, int numBase)
        {
            string result = "";

            for (; number > 0; number= number/numBase)
            {
                result = digits[number % numBase].ToString() + result;
            }

            if (result == "")
                result = "0";

            return result;
        }

        /// <summary>
        /// Removes at most one leading minus through the ref argument and reports whether it did.
        /// </summary>
        static private bool TrimMinusIfNegative(ref string number)
        {
            if (!string.IsNullOrWhiteSpace(number) && number[0] == '-')
            {
                number = number.Substring(1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Round-trip check: converts a random ten-digit string to a random base and back, and
        /// prints any mismatch once leading zeros are ignored.
        /// </summary>
        static void Test()
        {
            Random random = new Random();
            for (int t = 0; t < 999999999; t++)
            {
                int baseFrom = random.Next(digits.Length - 1) + 1;
                string number = "";
                for (int i = 0; i < 10; i++)
                {
                    number += digits[random.Next(baseFrom)];
                }

                int baseTo = random.Next(digits.Length - 1) + 1;
                string num1 = Convert(number, baseFrom, baseTo);
                string num2 = Convert(num1, baseTo, baseFrom).Trim().TrimStart('0');

                if (!number.Trim().TrimStart('0').Equals(num2))
                {
                    Console.WriteLine("Test performed an error when converting " + number + " from base " + baseFrom + " to base " + baseTo + ". Result was " + num1 + " which reconverted gave " + num2);
                }
            }
        }
    }


}
