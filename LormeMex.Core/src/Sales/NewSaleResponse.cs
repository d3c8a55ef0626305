/*
 * Reply to a sale submission; SalesService switches on Cmd and decompresses the text and
 * availability fields.
 */
namespace LormeMex.Core.Sales
{
    public sealed class NewSaleResponse
    {
        public string Cmd { get; set; }
        public long? Nt { get; set; }
        public string? Cabeza { get; set; }
        public string? Cuerpo { get; set; }
        public string? Pie { get; set; }
        public string? Negados { get; set; }
        public string? Msg { get; set; }
    }
}
