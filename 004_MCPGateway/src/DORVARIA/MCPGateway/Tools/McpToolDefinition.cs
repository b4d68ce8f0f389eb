/*
 * Holds one tool's name, title, description and input schema; strings default to empty and the
 * schema to an empty object.
 */
using System.Text.Json;

namespace DORVARIA.MCPGateway.Tools;

public sealed class McpToolDefinition
{
    public string Name { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public object InputSchema { get; init; } = new { };
}
