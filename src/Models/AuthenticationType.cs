namespace MeasureApi.Models;

/// <summary>
/// None is 0, so an unset value means no authentication.
/// </summary>
public enum AuthenticationType
{
    None = 0,
    Basic = 1,
    Bearer = 2,
    ApiKey = 3,
    OAuth2 = 4,
    /// <summary>Token obtido via requisição pré-request (estilo Postman)</summary>
    PreRequest = 5
}
