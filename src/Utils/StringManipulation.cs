/*
 * Two helpers shorten text at a nearby space when one exists and mark the cut with an ellipsis.
 */
using System;

namespace ObveRa.Common.Utils
{
    public static class StringManipulation
    {
        public static string TrimSmart(this string input, int maxLength)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            if (input.Length <= maxLength)
                return input;

            int targetIndex = maxLength;
            int lastSpaceIndex = input.LastIndexOf(' ', targetIndex);

            // A space counts only if it lies within three characters before the limit. For
            // example, "abcdefg hij" with max 8 cuts at index 7 and gives "abcdefg...". Without
            // such a space the cut is hard, so results reach maxLength plus three.
            if (lastSpaceIndex >= targetIndex - 3 && lastSpaceIndex != -1)
            {
                return input.Substring(0, lastSpaceIndex).TrimEnd() + "...";
            }

            return input.Substring(0, maxLength) + "...";
        }

        public static string NormalizeLength(string input, int length)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            // Non-empty results are always exactly length characters long: short input is padded,
            // and long input is cut to length minus three plus "...". For example, "abcdefghij" at
            // 6 gives "abc...". Empty input stays empty and is not padded.
            if (input.Length <= length)
                return input.PadRight(length, ' ');

            if (length <= "...".Length)
                return "...".Substring(0, length);

            // we reserve space for the "..." at the end
            int targetLength = length - "...".Length;
            int targetIndex = targetLength;
            int lastSpaceIndex = input.LastIndexOf(' ', targetIndex);

            if (lastSpaceIndex >= targetLength - 3 && lastSpaceIndex != -1)
            {
                string trimmed = input.Substring(0, lastSpaceIndex).TrimEnd();
                if (trimmed.Length > targetLength)
                    trimmed = trimmed.Substring(0, targetLength);
                return trimmed.PadRight(targetLength, ' ') + "...";
            }

            return input.Substring(0, targetLength) + "...";
        }
    }
}
