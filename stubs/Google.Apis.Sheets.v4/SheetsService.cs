// Stand-in for the Google.Apis.Sheets.v4 client library, written for this project because the
// package is not served here. It holds only what src/Services/GoogleSheets/GoogleSheetsService.cs
// calls; HTTP, the caller's HttpClientFactory/interceptors, JSON (Newtonsoft) and GoogleApiException
// are the real Google.Apis library's. The base URI is taken from GOOGLE_SHEETS_BASE_URI
// (default https://sheets.googleapis.com/) unless the Initializer sets BaseUri.
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Sheets.v4;

public class SheetsService : BaseClientService
{
    private const string BaseUriEnvironmentVariable = "GOOGLE_SHEETS_BASE_URI";
    private const string DefaultBaseUri = "https://sheets.googleapis.com/";

    public SheetsService(Initializer initializer) : base(initializer)
    {
        Spreadsheets = new SpreadsheetsResource(this);
    }

    public virtual SpreadsheetsResource Spreadsheets { get; }

    public override string Name => "sheets";
    /// <summary>
    /// Reading GOOGLE_SHEETS_BASE_URI is specific to this stub. The real SheetsService uses the
    /// initializer's BaseUri, or else its fixed default, and reads no environment variable.
    /// </summary>
    public override string BaseUri => EnsureSlash(BaseUriOverride
        ?? NonEmpty(Environment.GetEnvironmentVariable(BaseUriEnvironmentVariable))
        ?? DefaultBaseUri);
    public override string BasePath => "";
    public override string BatchUri => BaseUri + "batch";
    public override string BatchPath => "batch";
    public override IList<string> Features => Array.Empty<string>();

    private static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    private static string EnsureSlash(string s) => s.EndsWith('/') ? s : s + "/";

    internal static Parameter Path(string name) =>
        new() { Name = name, IsRequired = true, ParameterType = "path" };
    internal static Parameter Query(string name) =>
        new() { Name = name, IsRequired = false, ParameterType = "query" };
}

public class SpreadsheetsResource
{
    private readonly IClientService _service;

    public SpreadsheetsResource(IClientService service)
    {
        _service = service;
        Values = new ValuesResource(service);
    }

    public virtual ValuesResource Values { get; }

    /// <summary>GET v4/spreadsheets/{spreadsheetId}?fields=..&amp;ranges=..&amp;ranges=..</summary>
    public virtual GetRequest Get(string spreadsheetId) => new(_service, spreadsheetId);

    /// <summary>
    /// Only the ranges and fields parameters exist here. The real request also has IncludeGridData,
    /// among others.
    /// </summary>
    public class GetRequest : ClientServiceRequest<Data.Spreadsheet>
    {
        public GetRequest(IClientService service, string spreadsheetId) : base(service)
        {
            SpreadsheetId = spreadsheetId;
            InitParameters();
        }

        [RequestParameter("spreadsheetId", RequestParameterType.Path)]
        public virtual string SpreadsheetId { get; private set; }

        /// <summary>Repeated "ranges" query parameter; a List&lt;string&gt; converts implicitly.</summary>
        [RequestParameter("ranges", RequestParameterType.Query)]
        public virtual Repeatable<string>? Ranges { get; set; }

        /// <summary>Field mask ("fields" query parameter).</summary>
        [RequestParameter("fields", RequestParameterType.Query)]
        public virtual string? Fields { get; set; }

        public override string MethodName => "get";
        public override string HttpMethod => "GET";
        public override string RestPath => "v4/spreadsheets/{spreadsheetId}";

        protected override void InitParameters()
        {
            base.InitParameters();
            RequestParameters.Add("spreadsheetId", SheetsService.Path("spreadsheetId"));
            RequestParameters.Add("ranges", SheetsService.Query("ranges"));
            RequestParameters.Add("fields", SheetsService.Query("fields"));
        }
    }

    public class ValuesResource
    {
        private readonly IClientService _service;

        public ValuesResource(IClientService service) => _service = service;

        /// <summary>GET v4/spreadsheets/{spreadsheetId}/values/{range}</summary>
        public virtual GetRequest Get(string spreadsheetId, string range) => new(_service, spreadsheetId, range);

        public class GetRequest : ClientServiceRequest<Data.ValueRange>
        {
            public GetRequest(IClientService service, string spreadsheetId, string range) : base(service)
            {
                SpreadsheetId = spreadsheetId;
                Range = range;
                InitParameters();
            }

            [RequestParameter("spreadsheetId", RequestParameterType.Path)]
            public virtual string SpreadsheetId { get; private set; }

            [RequestParameter("range", RequestParameterType.Path)]
            public virtual string Range { get; private set; }

            /// <summary>Unset means the API default, FORMATTED_VALUE.</summary>
            [RequestParameter("valueRenderOption", RequestParameterType.Query)]
            public virtual ValueRenderOptionEnum? ValueRenderOption { get; set; }

            /// <summary>
            /// Only UNFORMATTED_VALUE is defined here. The real enum also has FORMATTED_VALUE and
            /// FORMULA.
            /// </summary>
            public enum ValueRenderOptionEnum
            {
                [StringValue("UNFORMATTED_VALUE")]
                UNFORMATTEDVALUE = 1,
            }

            /// <summary>Unset means the API default, SERIAL_NUMBER.</summary>
            [RequestParameter("dateTimeRenderOption", RequestParameterType.Query)]
            public virtual DateTimeRenderOptionEnum? DateTimeRenderOption { get; set; }

            /// <summary>
            /// Only SERIAL_NUMBER is defined here. The real enum also has FORMATTED_STRING.
            /// </summary>
            public enum DateTimeRenderOptionEnum
            {
                [StringValue("SERIAL_NUMBER")]
                SERIALNUMBER = 0,
            }

            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "v4/spreadsheets/{spreadsheetId}/values/{range}";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("spreadsheetId", SheetsService.Path("spreadsheetId"));
                RequestParameters.Add("range", SheetsService.Path("range"));
                RequestParameters.Add("valueRenderOption", SheetsService.Query("valueRenderOption"));
                RequestParameters.Add("dateTimeRenderOption", SheetsService.Query("dateTimeRenderOption"));
            }
        }
    }
}
