/*
 * Holds one version's files and their SHA-256 hashes, plus the base URL they are downloaded from.
 * It converts to and from JSON through UpdateJsonContext, and Parse throws InvalidDataException
 * when the JSON deserializes to null.
 */
using System.Text.Json;

namespace Selmelin.Shared.Update;

/// <summary>한 판을 이루는 파일과 그 지문을 적은 목록표.</summary>
public sealed class UpdateManifest
{
    public string Version     { get; set; } = "";
    public string BlobBaseUrl { get; set; } = "";
    public List<ManifestFile> Files { get; set; } = new();

    public static UpdateManifest Parse(string json) =>
        JsonSerializer.Deserialize(json, UpdateJsonContext.Default.UpdateManifest)
        ?? throw new InvalidDataException("목록표를 읽지 못함");

    public string ToJson() => JsonSerializer.Serialize(this, UpdateJsonContext.Default.UpdateManifest);
}

public sealed class ManifestFile
{
    public string Path   { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
