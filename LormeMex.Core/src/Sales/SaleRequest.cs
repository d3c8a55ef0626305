/*
 * Keeps a request id stable across retries of the same sale. For builds a signature from the
 * currency id plus the serialized bets, reuses the current request when the signature matches, and
 * otherwise issues a fresh GUID.
 */
using System;
using LormeMex.Core.Currencies;
using Newtonsoft.Json;

namespace LormeMex.Core.Sales
{
    public sealed class SaleRequest
    {
        private readonly string signature;

        private SaleRequest(string id, string signature)
        {
            Id = id;
            this.signature = signature;
        }

        public string Id { get; }

        public static SaleRequest For(SaleRequest? current, SalesTicket ticket, Currency currency)
        {
            var signature = currency.Id + ":" + JsonConvert.SerializeObject(SalesService.BuildBets(ticket));
            return current is not null && current.signature == signature
                ? current
                : new SaleRequest(Guid.NewGuid().ToString(), signature);
        }
    }
}
