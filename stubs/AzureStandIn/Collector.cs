// Plain stand-in for the cloud services used in development/tests, not the real thing.
// {workspace}.ods.opinsights.azure.com: the Log Analytics HTTP Data Collector API (POST /api/logs),
// with the SharedKey signature checked and the records kept in the state.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AzureStandIn;

static class Collector
{
    public static Resp Handle(Req r)
    {
        var workspaceId = r.Host.Split('.')[0];
        var ws = State.D.LogAnalytics.FirstOrDefault(w => State.Eq(w.WorkspaceId, workspaceId));
        if (ws == null || r.Method != "POST" || !State.Eq(r.Path.TrimEnd('/'), "/api/logs")) return Resp.NotFound();
        var logType = r.H("Log-Type");
        var date = r.H("x-ms-date");
        if (string.IsNullOrEmpty(logType) || string.IsNullOrEmpty(date))
            return Error(400, "MissingLogType", "The Log-Type and x-ms-date headers are required.");
        var toSign = $"POST\n{r.Body.Length}\napplication/json\nx-ms-date:{date}\n/api/logs";
        using var hmac = new HMACSHA256(Convert.FromBase64String(ws.SharedKey));
        var expected = $"SharedKey {ws.WorkspaceId}:{Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)))}";
        if (r.H("Authorization") != expected)
            return Error(403, "InvalidAuthorization", "An invalid signature was specified in the Authorization header.");
        var body = r.Json;
        if (body == null) return Error(400, "InvalidDataFormat", "The body is not valid JSON.");
        foreach (var rec in body is JsonArray a ? a.ToList() : new List<JsonNode> { body })
            State.Received.Add(new JsonObject
            {
                ["workspaceId"] = ws.WorkspaceId, ["logType"] = logType, ["xMsDate"] = date,
                ["timeGeneratedField"] = r.H("time-generated-field"), ["receivedUtc"] = State.Iso(DateTime.UtcNow),
                ["record"] = rec?.DeepClone(),
            });
        return Resp.Empty(200);
    }

    static Resp Error(int status, string code, string message) =>
        Resp.Json(status, new JsonObject { ["Error"] = code, ["Message"] = message });
}
