/*
 * Cuts a string to at most maxLength characters and returns an empty string for null or empty
 * input.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    public static class StringExtensions
    {
        public static string TruncateString(string input, int maxLength)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            if (input.Length > maxLength)
                return input.Substring(0, maxLength);

            return input;
        }
    }
}
