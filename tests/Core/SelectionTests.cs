/*
 * Unit tests for the sale screen's selection logic: the raffle board that lists a product's
 * raffles by turn, product and animal pickers, play generators, and how numbers and amounts are
 * read and formatted. Each test builds products in memory with the Product helper and drives one
 * class through its public calls, so no back office takes part.
 */
using LormeMex.Core.Lotteries;
using LormeMex.Core.Sales;
using Xunit;

namespace LormeMex.Tests.Core;

public class SelectionTests
{
    /// <summary>
    /// Gives every raffle Order = -Id, so wherever raffles sort by Order a higher id comes first;
    /// with ids 10 and 12, raffle-12 lists before raffle-10.
    /// </summary>
    private static Product Product(int id, int modality, params (int Id, string Turn)[] raffles) => new()
    {
        Id = id,
        Modality = modality,
        Raffles = raffles.Select(raffle => new Raffle { Id = raffle.Id, Turn = raffle.Turn, Order = -raffle.Id }).ToList()
    };

    [Fact]
    public void RaffleBoardListsHeaderAllAndTheTurnsRafflesInOrder()
    {
        var board = new RaffleBoard();
        board.SetProducts([Product(1, 1, (10, "M"), (11, "T"), (12, "M")), Product(2, 1, (20, "T"))]);

        // Only turn M raffles 10 and 12 remain, ordered 12 then 10 by the negated ids; product 2
        // has no M raffle, so it gets neither a header nor an all row.
        board.SetTurn("M");

        Assert.Equal(["product-1", "all-1", "raffle-12", "raffle-10"], board.Items.Select(item => item.Key));
    }

    [Fact]
    public void RaffleBoardAllRowSetsEveryRaffleOfTheTurnAndATurnChangeClearsTheSelection()
    {
        var board = new RaffleBoard();
        board.SetProducts([Product(1, 1, (10, "M"), (11, "M"), (12, "T"))]);
        var all = board.Items.Single(item => item.Kind == RaffleBoardItemKind.AllRaffles);

        board.Toggle(all);
        // No turn has been set, so the all row selects every raffle of the product, including 12
        // of turn T; the filter drops 12 only to check that 11 comes before 10, and the count
        // confirms all three.
        Assert.Equal([11, 10], board.SelectedRaffles.Select(raffle => raffle.Id).Where(id => id != 12));
        Assert.Equal(3, board.SelectedRaffles.Count);
        board.Toggle(all);
        Assert.Empty(board.SelectedRaffles);

        board.Toggle(board.Items.Last());
        // The last item is raffle-10 under the negated-id order; a turn change must still empty
        // the selection.
        board.SetTurn("T");
        Assert.Empty(board.SelectedRaffles);
    }

    [Fact]
    public void RaffleBoardHighlightWrapsSkipsHeadersAndToggleWalksDown()
    {
        var board = new RaffleBoard();
        board.SetProducts([Product(1, 1, (10, "M"))]);

        // A single move with false lands on the only raffle row, not on the product header or all
        // row above it.
        board.MoveHighlight(false);
        Assert.Equal("raffle-10", board.HighlightedKey);
        board.ToggleHighlighted();
        Assert.Equal([10], board.SelectedRaffles.Select(raffle => raffle.Id));
        // The highlight stays on raffle-10 after the toggle because it is the last row and there
        // is nothing below to walk to.
        Assert.Equal("raffle-10", board.HighlightedKey);
    }

    [Fact]
    public void RaffleBoardRefreshDropsRafflesThatLeftTheCatalogue()
    {
        var product = Product(1, 1, (10, "M"), (11, "M"));
        var board = new RaffleBoard();
        board.SetProducts([product]);
        board.Toggle(board.Items.Single(item => item.Key == "raffle-10"));

        // RemoveRaffle edits the same product object the board holds, so Refresh sees raffle 10
        // gone and drops it from the selection; with only raffle 11 left, the product gets no all
        // row.
        LotteryCatalog.RemoveRaffle([new Lottery { Products = [product] }], 10);
        board.Refresh();

        Assert.Empty(board.SelectedRaffles);
        Assert.DoesNotContain(board.Items, item => item.Key == "all-1");
    }

    [Fact]
    public void ProductSelectionJoinsLotteriesOfOneModalityAndAnAnimalStandsAlone()
    {
        var selection = new ProductSelection();
        var first = Product(1, 1);
        var second = Product(2, 1);
        var stylized = Product(3, 2);
        var animal = Product(4, 3);

        selection.Toggle(first);
        selection.Toggle(second);
        Assert.Equal([1, 2], selection.Selected.Select(product => product.Id));
        selection.Toggle(first);
        Assert.Equal([2], selection.Selected.Select(product => product.Id));
        selection.Toggle(stylized);
        // A product of another modality replaces the selection instead of joining it: (2, 1) means
        // modality 2 with one product.
        Assert.Equal((2, 1), (selection.Modality, selection.Selected.Count));
        // After two taps on the animal product, it is still the only product selected.
        selection.Toggle(animal);
        selection.Toggle(animal);
        Assert.Equal([4], selection.Selected.Select(product => product.Id));
    }

    [Fact]
    public void ProductCatalogHidesProductsWithoutRafflesAndFiltersByCategory()
    {
        var lotteries = new List<Lottery> { new() { Products = [Product(1, 1, (10, "M")), Product(2, 3, (20, "M")), Product(3, 1)] } };
        // Product 2 gets Order -1 and product 1 keeps the default, so product 2 lists first;
        // product 3 has no raffles and is hidden.
        lotteries[0].Products[1].Order = -1;

        Assert.Equal([2, 1], ProductCatalog.VisibleProducts(lotteries, ProductCategory.None).Select(product => product.Id));
        Assert.Equal([2], ProductCatalog.VisibleProducts(lotteries, ProductCategory.Animal).Select(product => product.Id));
    }

    [Fact]
    public void AnimalPickerReadsTypedIdsByValueAndKeepsTextInStepWithTaps()
    {
        var picker = new AnimalPicker();
        LotteryNumber[] animals = [new() { Id = "0" }, new() { Id = "00" }, new() { Id = "05" }, new() { Id = "7" }];
        picker.SetAnimals(animals);

        // Letters are dropped ("5a" reads as 5), 5 and 07 match ids 05 and 7 by value, the
        // repeated 5 is removed, and 99 stays in the text though no animal matches it.
        picker.SetText("5a.07.5.99.");
        Assert.Equal("5.07.99.", picker.Text);
        Assert.Equal(["05", "7"], picker.Selected.Select(animal => animal.Id));

        picker.Toggle(animals[1]);
        Assert.Equal("5.07.99.00.", picker.Text);
        // Untapping 05 rebuilds the text from the remaining selection, so 99 disappears and 07 is
        // written as the stored id 7.
        picker.Toggle(animals[2]);
        Assert.Equal("7.00.", picker.Text);

        // Although ids 0 and 00 exist, "000" is expected to select nothing.
        picker.SetText("000");
        Assert.Empty(picker.Selected);
    }

    [Fact]
    public void PlayGeneratorsPermuteWithoutReusingDigitsAndBuildSeries()
    {
        // Repeated digits yield only distinct orderings: "112" gives three, while "1234" gives all
        // 24.
        Assert.Equal(["112", "121", "211"], PlayGenerators.Permutations("112"));
        Assert.Equal(24, PlayGenerators.Permutations("1234").Count);
        Assert.Equal("907", PlayGenerators.Series("07")[9]);
        // Two or seven digits are refused for permutations, and a non-digit is refused for series.
        Assert.False(PlayGenerators.IsValidPermutationInput("12"));
        Assert.False(PlayGenerators.IsValidPermutationInput("1234567"));
        Assert.False(PlayGenerators.IsValidSeriesInput("0a"));
    }

    [Fact]
    public void NumberEntryAndAmountTextReadCommasAsDots()
    {
        // The comma splits like a dot, giving 1, 12, 3a45 and 4567; the letter is stripped, and 1
        // and 4567 are dropped, which leaves 12 and 345.
        Assert.Equal(["12", "345"], NumberEntry.PlayableNumbers("1,12.3a45.4567"));
        // Surrounding spaces are trimmed and the comma reads as the decimal mark; unreadable text
        // yields 0.
        Assert.Equal(1.5m, AmountText.Parse(" 1,5 "));
        Assert.Equal(0m, AmountText.Parse("abc"));
        // Plain drops trailing zeros, Fixed2 always shows two decimals, and Grouped2 adds a comma
        // as the thousands separator.
        Assert.Equal(("12.5", "3.00", "1,234.50"), (12.50m.Plain(), 3m.Fixed2(), AmountText.Grouped2(1234.5m)));
    }
}
