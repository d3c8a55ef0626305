/*
 * Generates three-digit bet numbers from user digits, either as arrangements of a digit pool or as
 * the ten numbers ending in a two-digit pair. Permutations starts the recursive Permute, which
 * shares one prefix list and one usage-count dictionary across every call. The validators check
 * input lengths against the constants, while Permutations and Series do not check their input
 * themselves.
 */
using System.Collections.Generic;
using System.Linq;

namespace LormeMex.Core.Sales
{
    public static class PlayGenerators
    {
        public const int TerminalLength = 2;
        public const int TripleLength = 3;
        public const int MinPermutationDigits = 3;
        /// <summary>
        /// With six distinct digits, Permutations yields 6*5*4 = 120 numbers.
        /// </summary>
        public const int MaxPermutationDigits = 6;
        public const int SeriesDigits = 2;

        /// <summary>
        /// Every result is three digits long, whatever the pool size: "1234" gives 4*3*2 = 24
        /// arrangements.
        /// </summary>
        public static IReadOnlyList<string> Permutations(string digits)
        {
            var pool = digits.ToCharArray();
            var results = new List<string>();
            // Digits are tried in pool order, so "312" yields "312" first.
            Permute(pool, new List<char>(), new Dictionary<char, int>(), results);
            // Repeated digits produce duplicate arrangements, removed here: "112" gives only 112,
            // 121 and 211.
            return results.Distinct().ToList();
        }

        public static IReadOnlyList<string> Series(string twoDigits)
        {
            // Prefixes 0 through 9: "07" gives "007", "107" … "907".
            return Enumerable.Range(0, 10).Select(prefix => prefix.ToString() + twoDigits).ToList();
        }

        /// <summary>
        /// The length test runs before the digit scan, and null input gives false.
        /// </summary>
        public static bool IsValidPermutationInput(string digits) =>
            digits != null && digits.Length is >= MinPermutationDigits and <= MaxPermutationDigits && digits.All(char.IsDigit);

        public static bool IsValidSeriesInput(string digits) =>
            digits != null && digits.Length == SeriesDigits && digits.All(char.IsDigit);

        private static void Permute(char[] pool, List<char> current, Dictionary<char, int> used, List<string> results)
        {
            if (current.Count == TripleLength)
            {
                results.Add(new string(current.ToArray()));
                return;
            }
            foreach (var digit in pool)
            {
                used.TryGetValue(digit, out var count);
                // A digit may be used only as often as it occurs in the pool, so "112" never
                // yields "222".
                if (count < pool.Count(item => item == digit))
                {
                    used[digit] = count + 1;
                    current.Add(digit);
                    Permute(pool, current, used, results);
                    // Undoing both the added digit and its count restores the shared state, so the
                    // next loop digit extends the same prefix.
                    current.RemoveAt(current.Count - 1);
                    used[digit] = count;
                }
            }
        }
    }
}
