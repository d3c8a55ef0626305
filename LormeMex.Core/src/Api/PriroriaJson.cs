using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LormeMex.Core.Api
{
    public static class PriroriaJson
    {
        /// <summary>
        /// The wire is snake_case both ways: StructureId is sent as structure_id and
        /// minimum_version reads into MinimumVersion. Names fixed by JsonProperty stay as written.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() }
        };
    }
}
