/*
 * Keeps the state of a selectable list of products and their raffles, filtered by turn.
 * SetProducts and SetTurn reset the selection and rebuild Items. Each visible product yields a
 * header row, an all-raffles row when it has more than one raffle, and one row per raffle of the
 * current turn. Selection is stored as raffle ids plus product ids whose all-raffles row is on,
 * and a highlight key supports stepping and toggling. Refresh rebuilds the rows and keeps
 * selections that are still visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeMex.Core.Lotteries
{
    public sealed class RaffleBoard
    {
        /// <summary>
        /// Ids of chosen raffles; SelectedRaffles reports only those still present in Items.
        /// </summary>
        private readonly HashSet<int> selectedRaffleIds = new HashSet<int>();
        /// <summary>
        /// Product ids whose all-raffles row is checked. Toggling that row sets or clears the
        /// product's shown raffles along with it.
        /// </summary>
        private readonly HashSet<int> allSelectedProductIds = new HashSet<int>();

        private IReadOnlyList<Product> products = new List<Product>();

        /// <summary>
        /// AllTurns means that no turn filter is applied.
        /// </summary>
        public string Turn { get; private set; } = AllTurns;
        public IReadOnlyList<RaffleBoardItem> Items { get; private set; } = new List<RaffleBoardItem>();
        public string HighlightedKey { get; private set; }

        /// <summary>
        /// Follows Items order, so raffles come out grouped by product and sorted by Order.
        /// </summary>
        public IReadOnlyList<Raffle> SelectedRaffles =>
            Items.Where(item => item.Kind == RaffleBoardItemKind.Raffle && selectedRaffleIds.Contains(item.Raffle.Id))
                .Select(item => item.Raffle)
                .ToList();

        public const string AllTurns = "A";

        public void SetProducts(IReadOnlyList<Product> selectedProducts)
        {
            products = selectedProducts;
            ClearSelection();
        }

        public void SetTurn(string turn)
        {
            Turn = turn;
            ClearSelection();
        }

        public bool IsSelected(RaffleBoardItem item)
        {
            switch (item.Kind)
            {
                case RaffleBoardItemKind.AllRaffles:
                    return allSelectedProductIds.Contains(item.Product.Id);
                case RaffleBoardItemKind.Raffle:
                    return selectedRaffleIds.Contains(item.Raffle.Id);
                default:
                    return false;
            }
        }

        public void Toggle(RaffleBoardItem item)
        {
            if (item.Kind == RaffleBoardItemKind.AllRaffles)
            {
                // The new state comes from the all-raffles flag alone. Checking it selects every
                // raffle of the current turn, even ones already chosen, and unchecking clears them
                // all. Toggling single raffles later does not change this flag.
                var select = !allSelectedProductIds.Contains(item.Product.Id);
                SetFlag(allSelectedProductIds, item.Product.Id, select);
                foreach (var raffle in FilteredRaffles(item.Product))
                {
                    SetFlag(selectedRaffleIds, raffle.Id, select);
                }
            }
            else if (item.Kind == RaffleBoardItemKind.Raffle)
            {
                SetFlag(selectedRaffleIds, item.Raffle.Id, !selectedRaffleIds.Contains(item.Raffle.Id));
            }
        }

        public void MoveHighlight(bool down)
        {
            var selectable = Items.Where(item => item.IsSelectable).ToList();
            if (selectable.Count == 0)
            {
                return;
            }
            // With no current highlight the index is -1, so moving down lands on the first
            // selectable row and moving up on the last. Both directions wrap around at the ends.
            var index = selectable.FindIndex(item => item.Key == HighlightedKey);
            int next;
            if (down)
            {
                next = index < selectable.Count - 1 ? index + 1 : 0;
            }
            else
            {
                next = index > 0 ? index - 1 : selectable.Count - 1;
            }
            HighlightedKey = selectable[next].Key;
        }

        public void ToggleHighlighted()
        {
            var item = Items.FirstOrDefault(candidate => candidate.IsSelectable && candidate.Key == HighlightedKey);
            if (item == null)
            {
                return;
            }
            Toggle(item);
            // Advances the highlight after each toggle, so repeated calls walk down the list.
            MoveHighlight(true);
        }

        public void Refresh()
        {
            Items = BuildItems();
            var visibleRaffleIds = new HashSet<int>(Items
                .Where(item => item.Kind == RaffleBoardItemKind.Raffle)
                .Select(item => item.Raffle.Id));
            // Drops selected raffle ids that no longer appear as rows; all-raffles product flags
            // are left as they are.
            selectedRaffleIds.IntersectWith(visibleRaffleIds);
            // Clears the highlight if its row disappeared.
            if (Items.All(item => item.Key != HighlightedKey))
            {
                HighlightedKey = null;
            }
        }

        public void ClearSelection()
        {
            selectedRaffleIds.Clear();
            allSelectedProductIds.Clear();
            HighlightedKey = null;
            Items = BuildItems();
        }

        private List<RaffleBoardItem> BuildItems()
        {
            var items = new List<RaffleBoardItem>();
            foreach (var product in products.Where(IsVisible))
            {
                items.Add(new RaffleBoardItem(RaffleBoardItemKind.ProductHeader, product));
                // Counts all of the product's raffles, not just the current turn's. A product with
                // two raffles and only one in this turn still gets the all-raffles row.
                if (product.Raffles.Count > 1)
                {
                    items.Add(new RaffleBoardItem(RaffleBoardItemKind.AllRaffles, product));
                }
                items.AddRange(FilteredRaffles(product)
                    .Select(raffle => new RaffleBoardItem(RaffleBoardItemKind.Raffle, product, raffle)));
            }
            return items;
        }

        private bool IsVisible(Product product)
        {
            // Turn codes compare case-sensitively. With AllTurns every product is shown, even one
            // that has no raffles.
            return Turn == AllTurns || product.Raffles.Any(raffle =>
                string.Equals(raffle.Turn, Turn, StringComparison.Ordinal));
        }

        private IEnumerable<Raffle> FilteredRaffles(Product product)
        {
            return product.Raffles
                .Where(raffle => Turn == AllTurns || string.Equals(raffle.Turn, Turn, StringComparison.Ordinal))
                .OrderBy(raffle => raffle.Order ?? 0);
        }

        private static void SetFlag(HashSet<int> set, int id, bool value)
        {
            if (value)
            {
                set.Add(id);
            }
            else
            {
                set.Remove(id);
            }
        }
    }

    public sealed class RaffleBoardItem
    {
        public RaffleBoardItem(RaffleBoardItemKind kind, Product product, Raffle raffle = null)
        {
            Kind = kind;
            Product = product;
            Raffle = raffle;
        }

        public RaffleBoardItemKind Kind { get; }
        public Product Product { get; }
        public Raffle Raffle { get; }
        public bool IsSelectable => Kind != RaffleBoardItemKind.ProductHeader;

        /// <summary>
        /// Combines row kind and id, so a highlight stored as a key finds the same row again after
        /// Items is rebuilt.
        /// </summary>
        public string Key
        {
            get
            {
                switch (Kind)
                {
                    case RaffleBoardItemKind.ProductHeader:
                        return "product-" + Product.Id;
                    case RaffleBoardItemKind.AllRaffles:
                        return "all-" + Product.Id;
                    default:
                        return "raffle-" + Raffle.Id;
                }
            }
        }
    }
}
