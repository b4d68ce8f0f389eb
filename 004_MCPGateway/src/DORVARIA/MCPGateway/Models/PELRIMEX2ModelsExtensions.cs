/*
 * Maps the remote query API's JSON responses onto gateway models, renaming API fields such as
 * SQLExecId and SQLComment to clearer property names. GetQueryDetailResponse adds computed,
 * non-serialized fallbacks for category, database id and database name, and holds its parameters
 * as a list of QueryParameter. The remaining classes are plain response shapes with no attributes,
 * so their JSON keys bind by property name.
 */
using System.Text.Json.Serialization;

namespace DORVARIA.MCPGateway.Models;

public class GetQueryDetailResponse
{
    /// <summary>
    /// Backing store for Category; while it is null or blank, Category reads QueryType instead.
    /// </summary>
    private string? _category;

    [JsonPropertyName("SQLName")]
    public string SQLName { get; set; } = string.Empty;

    [JsonPropertyName("ProcName")]
    public string ProcName { get; set; } = string.Empty;

    [JsonPropertyName("SQLExecId")]
    public int Id { get; set; }

    [JsonPropertyName("QueryType")]
    public string QueryType { get; set; } = string.Empty; // API returns this instead of Category

    /// <summary>
    /// Not serialized; the getter returns the set value unless it is null or whitespace. For
    /// example, with "  " set and QueryType "Report", it returns "Report".
    /// </summary>
    [JsonIgnore]
    public string? Category 
    { 
        get => !string.IsNullOrWhiteSpace(_category) ? _category : QueryType;
        set => _category = value; 
    }

    [JsonPropertyName("SQLComment")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("SQLTip")]
    public string Tip { get; set; } = string.Empty;

    [JsonPropertyName("DefaultExportFormat")]
    public string? DefaultExportFormat { get; set; }

    [JsonPropertyName("ViewStatus")]
    public string ViewStatus { get; set; } = string.Empty;

    /// <summary>
    /// Ignored by the serializer, so it stays empty after deserialization unless code assigns it.
    /// </summary>
    [JsonIgnore]
    public string SQLText { get; set; } = string.Empty;

    [JsonPropertyName("Params")]
    public List<QueryParameter> Parameters { get; set; } = new();

    [JsonPropertyName("DatabaseId")]
    public int? DatabaseId { get; set; }

    [JsonPropertyName("SettingDatabaseId")]
    public int? SettingDatabaseId { get; set; }

    [JsonPropertyName("UsingDatabaseId")]
    public int? UsingDatabaseId { get; set; }

    [JsonPropertyName("Database")]
    public string? DatabaseName { get; set; }

    [JsonPropertyName("SettingDatabase")]
    public string? SettingDatabaseName { get; set; }

    /// <summary>
    /// The JSON key "DatabaseName" fills DatabaseNameAlias, while the DatabaseName property is
    /// filled from "Database".
    /// </summary>
    [JsonPropertyName("DatabaseName")]
    public string? DatabaseNameAlias { get; set; }

    /// <summary>
    /// First non-null of the three ids: (null, 3, 7) gives 3. A 0 counts as a value and is
    /// returned.
    /// </summary>
    [JsonIgnore]
    public int? ResolvedDatabaseId => DatabaseId ?? SettingDatabaseId ?? UsingDatabaseId;

    /// <summary>
    /// Unlike the id chain, blank strings are skipped here too: ("", " ", "Main") gives "Main", and
    /// all blank gives null.
    /// </summary>
    [JsonIgnore]
    public string? ResolvedDatabaseName =>
        !string.IsNullOrWhiteSpace(DatabaseName)
            ? DatabaseName
            : !string.IsNullOrWhiteSpace(SettingDatabaseName)
                ? SettingDatabaseName
                : !string.IsNullOrWhiteSpace(DatabaseNameAlias)
                    ? DatabaseNameAlias
                    : null;
}

public class QueryParameter
{
    [JsonPropertyName("RealParamName")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("ParamDataType")]
    public string DataType { get; set; } = string.Empty;

    [JsonPropertyName("ParamLabel")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("ParamTip")]
    public string Tip { get; set; } = string.Empty;

    /// <summary>
    /// These two have no JsonPropertyName, so they bind by property name.
    /// </summary>
    public bool IsRequired { get; set; }

    public string? DefaultValue { get; set; }
}

public class ExecuteQueryResponse
{
    public int TotalItems { get; set; }
    public List<Dictionary<string, object>> Data { get; set; } = new();
    public string[] Columns { get; set; } = Array.Empty<string>();
}

public class BackgroundJobResponse
{
    public long BackgroundJobId { get; set; }
    public string JobType { get; set; } = string.Empty;
    public string ObjectName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? FileType { get; set; }
    public string? FileName { get; set; }
    public string? FileContentType { get; set; }
    public string? ErrorMessage { get; set; }
    public int? TotalItems { get; set; }
    public string? ProgressMessage { get; set; }
}

public class RoleLevelsResponse
{
    public int UseQQ { get; set; }
    public int ManageQQ { get; set; }
    public int ManageView { get; set; }
    public int SettingsAdmin { get; set; }
    public int SecurityAdmin { get; set; }
    public int UpdateAppData { get; set; }
    public int ManageFunction { get; set; }
}

public class GetDatabasesResponse
{
    public int TotalItems { get; set; }
    public int ItemPerPage { get; set; }
    public int CurrentPage { get; set; }
    /// <summary>
    /// Paging counters travel alongside the current page's items.
    /// </summary>
    public List<DatabaseItem> Data { get; set; } = new();
}
