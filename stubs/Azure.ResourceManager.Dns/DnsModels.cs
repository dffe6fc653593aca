// Stand-in for the Azure SDK's DNS record-set models (Azure.ResourceManager.Dns.DnsTxtRecordData,
// Models.DnsTxtRecordInfo): the "properties" of a TXT record set in the ARM DNS REST API
// (Microsoft.Network/dnsZones/TXT, api-version 2018-05-01).
using System.Text.Json.Nodes;
using Azure.ResourceManager.Dns.Models;

namespace Azure.ResourceManager.Dns
{
    public sealed class DnsTxtRecordData
    {
        public long? TtlInSeconds { get; set; }
        public IList<DnsTxtRecordInfo> DnsTxtRecords { get; } = new List<DnsTxtRecordInfo>();

        internal static DnsTxtRecordData FromJson(BinaryData body)
        {
            var props = JsonNode.Parse(body.ToString())?["properties"];
            var data = new DnsTxtRecordData { TtlInSeconds = props?["TTL"]?.GetValue<long?>() };
            foreach (var rec in props?["TXTRecords"]?.AsArray() ?? [])
            {
                var info = new DnsTxtRecordInfo();
                foreach (var v in rec?["value"]?.AsArray() ?? []) info.Values.Add(v!.GetValue<string>());
                data.DnsTxtRecords.Add(info);
            }
            return data;
        }

        internal string ToJson() => new JsonObject
        {
            ["properties"] = new JsonObject
            {
                ["TTL"] = TtlInSeconds,
                ["TXTRecords"] = new JsonArray(DnsTxtRecords
                    .Select(r => (JsonNode)new JsonObject { ["value"] = new JsonArray(r.Values.Select(v => (JsonNode)JsonValue.Create(v)).ToArray()) })
                    .ToArray()),
            },
        }.ToJsonString();
    }
}

namespace Azure.ResourceManager.Dns.Models
{
    /// <summary>One TXT record: its strings (each up to 255 characters).</summary>
    public sealed class DnsTxtRecordInfo
    {
        public IList<string> Values { get; } = new List<string>();
    }
}
