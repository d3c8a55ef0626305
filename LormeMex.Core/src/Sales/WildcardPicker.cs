/*
 * Keeps the wildcard letters chosen for the current number, matching them by Id rather than by
 * reference. Toggle adds a letter not yet chosen and otherwise removes every entry with that Id.
 * Only Toggle adds, so each Id appears at most once. Clear empties the list.
 */
using System.Collections.Generic;
using System.Linq;
using LormeMex.Core.Lotteries;

namespace LormeMex.Core.Sales
{
    /// <summary>
    /// Selection state for the wildcard letters of the selected lottery number.
    /// </summary>
    public sealed class WildcardPicker
    {
        private readonly List<LotteryNumber> selected = new List<LotteryNumber>();

        public IReadOnlyList<LotteryNumber> Selected
        {
            get { return selected; }
        }

        public bool IsSelected(LotteryNumber wildcard)
        {
            return selected.Any(item => item.Id == wildcard.Id);
        }

        public void Toggle(LotteryNumber wildcard)
        {
            if (IsSelected(wildcard))
            {
                selected.RemoveAll(item => item.Id == wildcard.Id);
                return;
            }

            selected.Add(wildcard);
        }

        public void Clear()
        {
            selected.Clear();
        }
    }
}
