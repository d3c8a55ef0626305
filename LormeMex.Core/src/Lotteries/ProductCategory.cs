namespace LormeMex.Core.Lotteries
{
    /// <summary>Product filter of the sale screen; None shows every product.</summary>
    public enum ProductCategory
    {
        None,
        Lottery,
        Animal
    }
}
