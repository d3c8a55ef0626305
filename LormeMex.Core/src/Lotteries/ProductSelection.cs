/*
 * Tracks selected products that all share one modality, and toggles each product's membership by
 * id.
 */
namespace LormeMex.Core.Lotteries;

public sealed class ProductSelection
{
    private readonly List<Product> selected = [];

    public int Modality { get; private set; }
    public IReadOnlyList<Product> Selected => selected;
    public bool IsEmpty => selected.Count == 0;
    public bool IsSelected(Product product) => selected.Any(item => item.Id == product.Id);

    public void Toggle(Product product)
    {
        // An empty selection adopts the new product's modality, while a product of a different
        // modality or any animal product clears the selection first, so no more than one animal
        // product is ever selected.
        if (IsEmpty || Modality != product.Modality || product.IsAnimal)
        {
            selected.Clear();
            Modality = product.Modality;
        }

        var index = selected.FindIndex(item => item.Id == product.Id);
        if (index >= 0)
            selected.RemoveAt(index);
        else
            selected.Add(product);
    }

    public void Clear()
    {
        selected.Clear();
        Modality = 0;
    }
}
