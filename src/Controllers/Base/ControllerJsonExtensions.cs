using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Base;

/// <summary>
/// Sends an object as JSON text with camelCase names, whatever output formatters the app has.
/// </summary>
public static class ControllerJsonExtensions
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static ContentResult JsonContent(this ControllerBase controller, object? value)
    {
        return controller.Content(JsonSerializer.Serialize(value, Options), "application/json; charset=utf-8");
    }
}
