using System.Text.Json.Serialization;

namespace MeasureApi.Models;

/// <summary>
/// Resultado do processamento de um cubo
/// </summary>
public class CubeProcessResponse
{
    [Newtonsoft.Json.JsonProperty("cubeId")]
    [JsonPropertyName("cubeId")]
    public int? CubeId { get; set; }

    [Newtonsoft.Json.JsonProperty("success")]
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [Newtonsoft.Json.JsonProperty("error")]
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Linhas processadas do cubo (null quando DoNotSendCubeRawData)
    /// </summary>
    [Newtonsoft.Json.JsonProperty("data")]
    [JsonPropertyName("data")]
    public List<Dictionary<string, object?>>? Data { get; set; }

    /// <summary>
    /// Valores das medidas por período e categoria
    /// </summary>
    [Newtonsoft.Json.JsonProperty("measuresData")]
    [JsonPropertyName("measuresData")]
    public List<MeasureDataDto>? MeasuresData { get; set; }

    [Newtonsoft.Json.JsonProperty("warnings")]
    [JsonPropertyName("warnings")]
    public List<ProcessingWarningDto>? Warnings { get; set; }

    /// <summary>
    /// Erros na avaliação das fórmulas dos campos calculados
    /// </summary>
    [Newtonsoft.Json.JsonProperty("formulaErrors")]
    [JsonPropertyName("formulaErrors")]
    public List<FormulaErrorDto>? FormulaErrors { get; set; }

    /// <summary>
    /// Tempo gasto para obter os dados, em milissegundos
    /// </summary>
    [Newtonsoft.Json.JsonProperty("timeToGetData")]
    [JsonPropertyName("timeToGetData")]
    public double TimeToGetData { get; set; }

    [Newtonsoft.Json.JsonProperty("fromCache")]
    [JsonPropertyName("fromCache")]
    public bool FromCache { get; set; }
}

/// <summary>
/// Opções de processamento de um cubo
/// </summary>
public class ProcessingOptions
{
    /// <summary>
    /// Inclui em cada medida uma prévia dos dados usados no cálculo
    /// </summary>
    [Newtonsoft.Json.JsonProperty("getMeasurePreviewData")]
    [JsonPropertyName("getMeasurePreviewData")]
    public bool GetMeasurePreviewData { get; set; }

    /// <summary>
    /// Não devolve as linhas processadas do cubo, apenas as medidas
    /// </summary>
    [Newtonsoft.Json.JsonProperty("doNotSendCubeRawData")]
    [JsonPropertyName("doNotSendCubeRawData")]
    public bool DoNotSendCubeRawData { get; set; }

    /// <summary>
    /// Ignora o cache e busca os dados novamente na fonte
    /// </summary>
    [Newtonsoft.Json.JsonProperty("forceRefresh")]
    [JsonPropertyName("forceRefresh")]
    public bool ForceRefresh { get; set; }

    [Newtonsoft.Json.JsonProperty("dbPath")]
    [JsonPropertyName("dbPath")]
    public string? DbPath { get; set; }

    [Newtonsoft.Json.JsonProperty("googleSheetsTokens")]
    [JsonPropertyName("googleSheetsTokens")]
    public GoogleSheetsTokens? GoogleSheetsTokens { get; set; }

    /// <summary>
    /// Número máximo de linhas a buscar na fonte
    /// </summary>
    [Newtonsoft.Json.JsonProperty("limitDataCount")]
    [JsonPropertyName("limitDataCount")]
    public int? LimitDataCount { get; set; }
}

/// <summary>
/// Configuração da API da plataforma (dbDataVisualizationApiSettings)
/// </summary>
public class ApiConfig
{
    /// <summary>
    /// Tenant da plataforma (primeiro nível do caminho dos arquivos de webhook)
    /// </summary>
    [Newtonsoft.Json.JsonProperty("tenantId")]
    [JsonPropertyName("tenantId")]
    public int? TenantId { get; set; }

    /// <summary>
    /// Projeto da plataforma (segundo nível do caminho dos arquivos de webhook)
    /// </summary>
    [Newtonsoft.Json.JsonProperty("projectId")]
    [JsonPropertyName("projectId")]
    public int? ProjectId { get; set; }
}

/// <summary>
/// Valor de filtro aplicado a um cubo
/// </summary>
public class FilterCubeValue
{
}

/// <summary>
/// Cubo relacionado com o perfil de conexão usado para buscar seus dados
/// </summary>
public class RelationshipCubeWithProfile
{
    [Newtonsoft.Json.JsonProperty("cube")]
    [JsonPropertyName("cube")]
    public CubeDto? Cube { get; set; }

    [Newtonsoft.Json.JsonProperty("profile")]
    [JsonPropertyName("profile")]
    public ProfileConnectionConfig? Profile { get; set; }

    [Newtonsoft.Json.JsonProperty("googleSheetsCredential")]
    [JsonPropertyName("googleSheetsCredential")]
    public GoogleSheetsCredentialDto? GoogleSheetsCredential { get; set; }
}

/// <summary>
/// Credencial do Google Sheets de um cubo
/// </summary>
public class GoogleSheetsCredentialDto
{
    [Newtonsoft.Json.JsonProperty("credential")]
    [JsonPropertyName("credential")]
    public GoogleSheetsTokens? Credential { get; set; }
}

/// <summary>
/// Tokens OAuth do Google Sheets (RefreshToken + AccessToken)
/// </summary>
public class GoogleSheetsTokens
{
    [Newtonsoft.Json.JsonProperty("accessToken")]
    [JsonPropertyName("accessToken")]
    public string? AccessToken { get; set; }

    [Newtonsoft.Json.JsonProperty("tokenType")]
    [JsonPropertyName("tokenType")]
    public string? TokenType { get; set; }

    [Newtonsoft.Json.JsonProperty("refreshToken")]
    [JsonPropertyName("refreshToken")]
    public string? RefreshToken { get; set; }
}

/// <summary>
/// Configuração de conexão com um arquivo local (CSV ou Excel)
/// </summary>
public class LocalFileConnectionSettings
{
    [Newtonsoft.Json.JsonProperty("filePath")]
    [JsonPropertyName("filePath")]
    public string? FilePath { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("fileType")]
    [JsonPropertyName("fileType")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public FileType? FileType { get; set; }
}

/// <summary>
/// Valores de uma medida em um período, por categoria e data de início do período
/// </summary>
public class MeasureDataDto
{
    [Newtonsoft.Json.JsonProperty("id")]
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [Newtonsoft.Json.JsonProperty("name")]
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonProperty("period")]
    [JsonPropertyName("period")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public EReportPeriod Period { get; set; }

    [Newtonsoft.Json.JsonProperty("categories")]
    [JsonPropertyName("categories")]
    public Dictionary<string, SortedDictionary<string, double>> Categories { get; set; } = new();

    /// <summary>
    /// Prévia das linhas usadas no cálculo, quando pedida
    /// </summary>
    [Newtonsoft.Json.JsonProperty("variableRawData")]
    [JsonPropertyName("variableRawData")]
    public List<object>? VariableRawData { get; set; }
}

/// <summary>
/// Erro ao avaliar a fórmula de um campo calculado em uma linha
/// </summary>
public class FormulaErrorDto
{
    [Newtonsoft.Json.JsonProperty("rowIndex")]
    [JsonPropertyName("rowIndex")]
    public int RowIndex { get; set; }

    [Newtonsoft.Json.JsonProperty("fieldName")]
    [JsonPropertyName("fieldName")]
    public string FieldName { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("error")]
    [JsonPropertyName("error")]
    public string Error { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("formula")]
    [JsonPropertyName("formula")]
    public string? Formula { get; set; }
}
