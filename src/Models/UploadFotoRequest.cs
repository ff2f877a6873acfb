using System.Text.Json.Serialization;

namespace Vellaza.PDVServer.Models;

/// <summary>
/// Corpo do upload de foto de produto: a imagem ja em Base64 e o seu formato.
/// </summary>
public record UploadFotoRequest(
    [property: JsonPropertyName("imagem_base64")] string ImagemBase64,
    [property: JsonPropertyName("formato")] string Formato = "webp");
