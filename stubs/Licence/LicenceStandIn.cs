// Stand-in for the plug-in maker's licence server: answers every licence request (register, status, trial, any
// path under /api/licence) with a refusal. It never confirms a serial number or a trial.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

public static class LicenceStandIn
{
    public static IEndpointRouteBuilder MapLicenceStandIn(this IEndpointRouteBuilder endpoints)
    {
        endpoints.Map("/api/licence/{**action}", async (HttpContext context, string action) =>
        {
            // Read what was asked only to name it in the refusal.
            string serialNumber = null;
            if (context.Request.HasJsonContentType())
            {
                try
                {
                    using var doc = await System.Text.Json.JsonDocument.ParseAsync(context.Request.Body);
                    if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("serialNumber", out var sn))
                        serialNumber = sn.ValueKind == System.Text.Json.JsonValueKind.String ? sn.GetString() : sn.GetRawText();
                }
                catch (System.Text.Json.JsonException) { }
            }

            var status = string.IsNullOrWhiteSpace(serialNumber) ? "Unregistered" : "BadSerialNumber";
            var message = string.IsNullOrWhiteSpace(serialNumber)
                ? $"Licence request '{action}' refused: no serial number."
                : $"Licence request '{action}' refused: serial number '{serialNumber}' is not confirmed.";
            return Results.Json(new { confirmed = false, status, message }, statusCode: StatusCodes.Status403Forbidden);
        });
        return endpoints;
    }
}
