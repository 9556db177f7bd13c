using System.Linq;

namespace Resto.Front.Api.MindBoxPlugin.Helpers
{
    public static class PhoneValidator
    {
        /// <summary>
        /// A Russian mobile number: 11 digits starting with 7 or 8, or 10 digits starting with 9,
        /// written with or without "+", spaces, brackets and dashes.
        /// </summary>
        public static bool IsPhoneNumber(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Any(c => !char.IsDigit(c) && "+ ()-".IndexOf(c) < 0))
            {
                return false;
            }
            var digits = new string(text.Where(char.IsDigit).ToArray());
            return digits.Length == 11 && (digits[0] == '7' || digits[0] == '8') || digits.Length == 10 && digits[0] == '9';
        }

        /// <summary>
        /// Digits only, starting with 7: "+7 (912) 345-67-89", "89123456789" and "9123456789" give "79123456789".
        /// </summary>
        public static string FormatPhoneNumber(string phone)
        {
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            if (digits.Length == 10)
            {
                return "7" + digits;
            }
            if (digits.Length == 11 && digits[0] == '8')
            {
                return "7" + digits.Substring(1);
            }
            return digits;
        }
    }
}
