using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Gera chaves de cache estáveis a partir dos parâmetros que definem um resultado.
/// </summary>
public static class CacheKeyGenerator
{
    /// <summary>
    /// SHA-256 em hexadecimal minúsculo do JSON dos parâmetros; uma string entra como está.
    /// </summary>
    public static string GenerateKey(object parameters)
    {
        var text = parameters as string ?? JsonSerializer.Serialize(parameters);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
