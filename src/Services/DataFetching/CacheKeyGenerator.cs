using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MeasureApi.Services.DataFetching;

/// <summary>
/// Gera chaves de cache determinísticas: a mesma entrada (objeto anônimo ou texto) dá sempre a
/// mesma chave.
/// </summary>
public static class CacheKeyGenerator
{
    public static string GenerateKey(object input)
    {
        var text = input as string ?? JsonSerializer.Serialize(input);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
