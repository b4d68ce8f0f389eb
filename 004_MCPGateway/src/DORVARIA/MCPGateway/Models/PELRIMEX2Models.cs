using System.Text.Json.Serialization;

namespace DORVARIA.MCPGateway.Models;

/// <summary>
/// One page of the back end's query list (its GetUseQueriesViewModel); the rows arrive as "Data".
/// </summary>
public class GetUseQueriesResponse
{
    public int TotalItems { get; set; }

    [JsonPropertyName("Data")]
    public List<GetUseQueryResponse> Items { get; set; } = new();
}

/// <summary>
/// One query of the list (the back end's GetUseQueryViewModel), named like GetQueryDetailResponse.
/// The back end sends no status, so StatusId stays null.
/// </summary>
public class GetUseQueryResponse
{
    [JsonPropertyName("SQLExecId")]
    public int Id { get; set; }

    [JsonPropertyName("SQLName")]
    public string SQLName { get; set; } = string.Empty;

    [JsonPropertyName("ProcName")]
    public string ProcName { get; set; } = string.Empty;

    [JsonPropertyName("SQLComment")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("QueryType")]
    public string? Category { get; set; }

    public int? StatusId { get; set; }

    [JsonPropertyName("DatabaseId")]
    public int? ResolvedDatabaseId { get; set; }

    [JsonPropertyName("DatabaseName")]
    public string? ResolvedDatabaseName { get; set; }
}

/// <summary>
/// The back end's ExecuteQueryAndExport answer; FileData is the file's content as text (base64 for xlsx).
/// </summary>
public class ExportQueryResponse
{
    public int TotalItems { get; set; }
    public string? FileData { get; set; }
    public string? FileName { get; set; }
    public string? FileType { get; set; }
}

/// <summary>
/// The API key owner (the back end's UserInfoViewModel).
/// </summary>
public class UserProfileResponse
{
    public string Id { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string? OwnName { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public List<string>? UserRoles { get; set; }
}

/// <summary>
/// One database connection (the back end's GetDatabaseViewModel without its SQL Server login fields).
/// </summary>
public class DatabaseItem
{
    public int DatabaseId { get; set; }
    public string? ServerInstance { get; set; }
    public string? Database { get; set; }
    public string? Schema { get; set; }
    public bool IsActive { get; set; }
    public string? ServerType { get; set; }
}
