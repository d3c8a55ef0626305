/*
 * A lottery product with its raffles, optional number and wildcard sets, and a modality code.
 */
namespace LormeMex.Core.Lotteries;

public sealed class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Modality { get; set; }
    public int? Order { get; set; }
    public ProductLogo? Logo { get; set; }
    public List<Raffle> Raffles { get; set; } = [];
    public NumberSet? Numbers { get; set; }
    public NumberSet? Wildcard { get; set; }
    /// <summary>
    /// Any modality of 3 or more counts as animal, e.g. 4.
    /// </summary>
    public bool IsAnimal => Modality >= 3;
}
