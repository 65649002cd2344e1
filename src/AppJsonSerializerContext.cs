using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalvoRio
{
    [JsonSerializable(typeof(App1.RootLatest))]
    [JsonSerializable(typeof(App1.ProductManifest))]
    [JsonSerializable(typeof(App1.FssManifest))]
    [JsonSerializable(typeof(App1.LoginPayload))]
    [JsonSerializable(typeof(App1.WpLoginResponse))]
    [JsonSerializable(typeof(App1.NaipLoginResponse))]
    [JsonSerializable(typeof(App1.BindApiPayload))]
    [JsonSerializable(typeof(App1.BindApiResponse))]
    [JsonSerializable(typeof(App1.AppInfoModel))]
    [JsonSerializable(typeof(App1.RichTextItem))]
    [JsonSerializable(typeof(List<App1.RichTextItem>))]
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    internal partial class AppJsonSerializerContext : JsonSerializerContext
    {
    }
}
