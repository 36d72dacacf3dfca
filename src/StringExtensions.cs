using System.Text.RegularExpressions;

namespace BraneBex
{
    public static class StringExtensions
    {
        private static readonly Regex emailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        /// <summary>
        /// Whether the string has the form of an e-mail address.
        /// </summary>
        public static bool IsValid(this string email)
        {
            return !string.IsNullOrEmpty(email) && emailPattern.IsMatch(email);
        }
    }
}
