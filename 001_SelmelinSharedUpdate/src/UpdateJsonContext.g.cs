#nullable disable

namespace Selmelin.Shared.Update
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Selmelin.Shared.Update.UpdateManifest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Selmelin.Shared.Update.LocalLedger))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Selmelin.Shared.Update.FileSwapper.Journal))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Selmelin.Shared.Update.UpdateJob))]
    public sealed partial class UpdateJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
