namespace DORVARIA.MCPGateway.Services;

/// <summary>
/// The "Pelrimex2Api" configuration section: where the back end answers and how long a call may take.
/// </summary>
public class Pelrimex2ApiOptions
{
    public string BaseUrl { get; set; } = "http://127.0.0.1:8081/";
    public int TimeoutSeconds { get; set; } = 100;
}
