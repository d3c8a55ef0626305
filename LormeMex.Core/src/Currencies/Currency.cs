/*
 * Immutable pair of a numeric currency id and its code; ToString returns the code.
 */
namespace LormeMex.Core.Currencies
{
    public sealed class Currency
    {
        public Currency(int id, string code)
        {
            Id = id;
            Code = code;
        }

        public int Id { get; }
        public string Code { get; }

        public override string ToString()
        {
            return Code;
        }
    }
}
