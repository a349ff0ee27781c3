namespace MeasureApi.Models;

/// <summary>
/// Header is 0, so an unset placement defaults to Header.
/// </summary>
public enum ApiKeyPlacement
{
    /// <summary>Enviado no header da requisição (ex: X-API-Key: valor)</summary>
    Header = 0,
    /// <summary>Enviado como query parameter na URL (ex: ?api_key=valor)</summary>
    Query = 1,
    /// <summary>Enviado como cookie (ex: Cookie: api_key=valor)</summary>
    Cookie = 2,
    /// <summary>Enviado no body da requisição JSON (ex: { "api_key": "valor" })</summary>
    Body = 3
}
