/*
 * Tracks which animals of the current product are chosen, and keeps a typed dot-separated text and
 * the selected list in step. SetText rebuilds the selection from the text, Toggle edits both from
 * a click, and SetAnimals swaps the product list and clears both.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LormeMex.Core.Lotteries;

namespace LormeMex.Core.Sales
{
    public sealed class AnimalPicker
    {
        private static readonly Regex NotDigitOrDot = new Regex("[^0-9.]", RegexOptions.Compiled);

        private readonly List<LotteryNumber> selected = new List<LotteryNumber>();
        private IReadOnlyList<LotteryNumber> animals = new List<LotteryNumber>();

        public IReadOnlyList<LotteryNumber> Selected => selected;

        public string Text { get; private set; } = string.Empty;

        public void SetAnimals(IReadOnlyList<LotteryNumber> productAnimals)
        {
            animals = productAnimals;
            Clear();
        }

        public bool IsSelected(LotteryNumber animal) => selected.Any(item => item.Id == animal.Id);

        public void SetText(string? text)
        {
            // Only digits and dots are kept, and tokens are deduplicated, so "5.5.7" shows as
            // "5.7". Tokens that match no animal stay in Text but are not selected.
            var tokens = NotDigitOrDot.Replace(text ?? string.Empty, string.Empty).Split('.');
            Text = string.Join(".", tokens.Distinct());
            selected.Clear();
            foreach (var token in tokens.Distinct().Where(token => token.Length > 0))
            {
                var animal = Find(token);
                if (animal is not null && !IsSelected(animal))
                {
                    selected.Add(animal);
                }
            }
        }

        public void Toggle(LotteryNumber animal)
        {
            if (IsSelected(animal))
            {
                selected.RemoveAll(item => item.Id == animal.Id);
                // Removing rewrites Text from the remaining selection, which drops any typed
                // tokens that matched no animal.
                Text = selected.Count == 0 ? string.Empty : string.Join(".", selected.Select(item => item.Id)) + ".";
                return;
            }
            selected.Add(animal);
            // Adding appends the Id with a trailing dot, unless the Id is already typed as an
            // exact token.
            if (!Text.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Contains(animal.Id))
            {
                Text = (Text.Length > 0 && !Text.EndsWith(".", StringComparison.Ordinal) ? Text + "." : Text) + animal.Id + ".";
            }
        }

        public void Clear()
        {
            selected.Clear();
            Text = string.Empty;
        }

        private LotteryNumber? Find(string token)
        {
            var animal = animals.FirstOrDefault(item => item.Id == token);
            if (animal is not null)
            {
                return animal;
            }
            // As a numeric fallback, token "5" matches Id "05", but Ids made only of zeros match
            // only exactly.
            return int.TryParse(token, out var value)
                ? animals.FirstOrDefault(item => item.Id.Trim('0').Length > 0 && int.TryParse(item.Id, out var id) && id == value)
                : null;
        }
    }
}
