using Newtonsoft.Json;

namespace MeasureApi.Models;

/// <summary>
/// Request para enviar dados de múltiplos cubos processados para o DataVisualization.
/// O servidor faz todo o trabalho: processa os dados e chama o endpoint bulk.
/// </summary>
public class SendCubeDataRequest
{
    /// <summary>
    /// Indica se o envio é agendado
    /// </summary>
    [JsonProperty("isScheduled")]
    [System.Text.Json.Serialization.JsonPropertyName("isScheduled")]
    public bool IsScheduled { get; set; }

    /// <summary>
    /// Configuração da API (dbDataVisualizationApiSettings do dataholder)
    /// </summary>
    [JsonProperty("apiConfig")]
    [System.Text.Json.Serialization.JsonPropertyName("apiConfig")]
    public ApiConfig? ApiConfig { get; set; }

    /// <summary>
    /// Lista de cubos a processar e enviar
    /// </summary>
    [JsonProperty("cubes")]
    [System.Text.Json.Serialization.JsonPropertyName("cubes")]
    public List<CubeToSendDto> Cubes { get; set; } = new();

    /// <summary>
    /// Token JWT de autenticação (opcional - se vazio, tentará buscar do serviço de auth)
    /// </summary>
    [JsonProperty("authToken")]
    [System.Text.Json.Serialization.JsonPropertyName("authToken")]
    public string AuthToken { get; set; } = "";

    /// <summary>
    /// URL base da API destino para buscar token de auth se necessário (ex: "https://api.example.com/")
    /// </summary>
    [JsonProperty("baseUrl")]
    [System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "";
}

/// <summary>
/// DTO que representa um cubo a ser processado e enviado
/// </summary>
public class CubeToSendDto
{
    /// <summary>
    /// Cubo (mesma estrutura do dataholder.cube nos .json)
    /// </summary>
    [JsonProperty("cube")]
    [System.Text.Json.Serialization.JsonPropertyName("cube")]
    public CubeDto? Cube { get; set; }

    /// <summary>
    /// ID do projeto
    /// </summary>
    [JsonProperty("projectId")]
    [System.Text.Json.Serialization.JsonPropertyName("projectId")]
    public int ProjectId { get; set; }

    /// <summary>
    /// Perfil de conexão (credenciais do banco de dados)
    /// </summary>
    [JsonProperty("profile")]
    [System.Text.Json.Serialization.JsonPropertyName("profile")]
    public ProfileConnectionConfig? Profile { get; set; }

    /// <summary>
    /// Opções de integração DataVisualization (opcional, usa padrões)
    /// </summary>
    [JsonProperty("integrationOptions")]
    [System.Text.Json.Serialization.JsonPropertyName("integrationOptions")]
    public IntegrationOptions IntegrationOptions { get; set; }

    /// <summary>
    /// Tokens do Google Sheets (RefreshToken + AccessToken) quando a fonte de dados é Google Sheets (type 6).
    /// Quando presente, a spreadsheetId é extraída da URL no DataHolder para buscar os dados.
    /// </summary>
    [JsonProperty("googleSheetsTokens")]
    [System.Text.Json.Serialization.JsonPropertyName("googleSheetsTokens")]
    public GoogleSheetsTokens? GoogleSheetsTokens { get; set; }

    /// <summary>
    /// Dicionário de cubos relacionados quando o cubo tem relacionamento.
    /// A chave é o nome do campo do relacionamento (ex: "users"), e o valor é o cubo relacionado.
    /// Parâmetro opcional - só envia quando o cubo tem relacionamento.
    /// Exemplo: { "users": { "cube": {...}, "profile": { "database": {...} } } }
    /// </summary>
    [JsonProperty("cubesWithRelationship")]
    [System.Text.Json.Serialization.JsonPropertyName("cubesWithRelationship")]
    public Dictionary<string, RelationshipCubeWithProfile>? CubesWithRelationship { get; set; }
}

/// <summary>
/// Opções de integração com DataVisualization
/// </summary>
public class IntegrationOptions
{
    /// <summary>
    /// ID da empresa (companyId do JWT)
    /// </summary>
    [JsonProperty("companyId")]
    [System.Text.Json.Serialization.JsonPropertyName("companyId")]
    public int CompanyId { get; set; }

    /// <summary>
    /// CNPJ da empresa (preferencial - usado para buscar a empresa e seus grupos)
    /// </summary>
    [JsonProperty("cnpj")]
    [System.Text.Json.Serialization.JsonPropertyName("cnpj")]
    public string Cnpj { get; set; }

    /// <summary>
    /// ID externo da empresa (fallback se não conseguir buscar pelo CNPJ)
    /// </summary>
    [JsonProperty("externalId")]
    [System.Text.Json.Serialization.JsonPropertyName("externalId")]
    public string ExternalId { get; set; }
}

/// <summary>
/// Response do processamento e envio de múltiplos cubos (servidor faz tudo)
/// </summary>
public class SendCubeDataResponse
{
    /// <summary>
    /// Indica se todos os cubos foram enviados com sucesso
    /// </summary>
    [JsonProperty("success")]
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Mensagem de erro global (se falhou em algum estágio crítico, como autenticação)
    /// </summary>
    [JsonProperty("error")]
    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Resultados por cubo processado e enviado
    /// </summary>
    [JsonProperty("results")]
    [System.Text.Json.Serialization.JsonPropertyName("results")]
    public List<CubeSendResult>? Results { get; set; }

    /// <summary>
    /// Tempo total de processamento em milissegundos
    /// </summary>
    [JsonProperty("totalTimeMs")]
    [System.Text.Json.Serialization.JsonPropertyName("totalTimeMs")]
    public double TotalTimeMs { get; set; }
}

/// <summary>
/// Resultado individual do processamento e envio de um cubo
/// </summary>
public class CubeSendResult
{
    /// <summary>
    /// ID do cubo processado
    /// </summary>
    [JsonProperty("cubeId")]
    [System.Text.Json.Serialization.JsonPropertyName("cubeId")]
    public int CubeId { get; set; }

    /// <summary>
    /// Nome do cubo
    /// </summary>
    [JsonProperty("cubeName")]
    [System.Text.Json.Serialization.JsonPropertyName("cubeName")]
    public string CubeName { get; set; }

    /// <summary>
    /// ID da empresa (companyId do JWT)
    /// </summary>
    [JsonProperty("companyId")]
    [System.Text.Json.Serialization.JsonPropertyName("companyId")]
    public int CompanyId { get; set; }

    /// <summary>
    /// Indica se foi processado E enviado com sucesso
    /// </summary>
    [JsonProperty("success")]
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Mensagem de erro se falhou em algum estágio
    /// </summary>
    [JsonProperty("error")]
    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Quantidade de linhas processadas e enviadas
    /// </summary>
    [JsonProperty("rowCount")]
    [System.Text.Json.Serialization.JsonPropertyName("rowCount")]
    public int RowCount { get; set; }

    /// <summary>
    /// Tempo de processamento em milissegundos
    /// </summary>
    [JsonProperty("processingTimeMs")]
    [System.Text.Json.Serialization.JsonPropertyName("processingTimeMs")]
    public double ProcessingTimeMs { get; set; }
}

/// <summary>
/// Response do beforesend (Azure Functions blob). A API chama trusted/beforesend; cada cubo é enviado imediatamente via streaming.
/// </summary>
public class BlobSasUrlResponse
{
    /// <summary>
    /// Both attributes name the same JSON key, as on every model in this file, so Newtonsoft.Json
    /// and System.Text.Json read and write identical payloads. A rename must change both. The
    /// beforesend reply wraps its data in a "result" object. When that key is absent or null,
    /// Result stays null, and callers must check it before reading the blob location.
    /// </summary>
    [JsonProperty("result")]
    [System.Text.Json.Serialization.JsonPropertyName("result")]
    public BlobSasUrlResult? Result { get; set; }
}

/// <summary>
/// Result do beforesend: blobUrl completa da blob (base da API + blobKey).
/// </summary>
public class BlobSasUrlResult
{
    /// <summary>
    /// BlobKey may be null. BlobUrl starts as an empty string, so a missing "blobUrl" gives ""
    /// rather than null, but an explicit JSON null still overwrites it with null. Check for empty
    /// as well as null before using it.
    /// </summary>
    [JsonProperty("blobKey")]
    [System.Text.Json.Serialization.JsonPropertyName("blobKey")]
    public string? BlobKey { get; set; }

    /// <summary>
    /// URL completa da blob
    /// </summary>
    [JsonProperty("blobUrl")]
    [System.Text.Json.Serialization.JsonPropertyName("blobUrl")]
    public string BlobUrl { get; set; } = "";
}
