/*
 * Json.NET converter that reads and writes a currency list as an array of [id, code] arrays
 * instead of objects.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LormeMex.Core.Currencies
{
    public sealed class CurrencyListConverter : JsonConverter<List<Currency>>
    {
        public override List<Currency> ReadJson(
            JsonReader reader,
            Type objectType,
            List<Currency> existingValue,
            bool hasExistingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            var result = new List<Currency>();
            foreach (var token in JArray.Load(reader))
            {
                // Entries that are not arrays, or that have fewer than two elements, are skipped,
                // and extra elements are ignored. For example, [[1,"VES"],5,[2]] yields only
                // currency 1, and a null code becomes an empty string.
                if (token is JArray pair && pair.Count >= 2)
                {
                    result.Add(new Currency(pair[0].Value<int>(), pair[1].Value<string>() ?? string.Empty));
                }
            }
            return result;
        }

        public override void WriteJson(JsonWriter writer, List<Currency> value, JsonSerializer serializer)
        {
            var array = new JArray();
            // A null list is written as an empty array rather than as null.
            foreach (var currency in value ?? new List<Currency>())
            {
                array.Add(new JArray(currency.Id, currency.Code));
            }
            array.WriteTo(writer);
        }
    }
}
