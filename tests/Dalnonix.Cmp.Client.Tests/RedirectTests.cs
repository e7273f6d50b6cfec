/*
 * Job 11: redirects replayed with the same method and body, credentials kept only for the same
 * origin, and the JSON Accept header.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Dalnonix.Cmp.Client.Tests;

/// <summary>
/// A throwaway server answers POST /api/redirect with the status and Location taken from the query
/// and echoes, at /target, the method, body, Authorization and Accept headers it received. The
/// client's ApiUrl points at /api/, and each case posts a JSON body through a redirect and checks
/// the echo.
/// </summary>
public class RedirectTests
{
    [Fact]
    public async Task Redirect_IsReplayedWithTheMethodAndBody()
    {
        // Port 0 lets the OS choose a free port, read back afterwards from server.Urls.
        await using var server = WebApplication.CreateBuilder(new[] { "--urls=http://127.0.0.1:0" }).Build();
        server.MapPost("/api/redirect", (HttpResponse response, int status, string to) =>
        {
            response.Headers.Location = to;
            return Results.StatusCode(status);
        });
        server.MapPost("/target", async (HttpRequest request) => Results.Json(new
        {
            method = request.Method,
            body = await new StreamReader(request.Body).ReadToEndAsync(),
            authorization = request.Headers.Authorization.ToString(),
            accept = request.Headers.Accept.ToString(),
        }));
        await server.StartAsync();
        var root = server.Urls.Single();

        var settings = TestHosts.Settings();
        settings["Dalnonix:Cmp:Client:ApiUrl"] = root + "/api/";
        using var host = TestHosts.Build(settings);
        var client = host.Get<ICmpClient>();
        var cases = new[]
        {
            (303, root + "/target", true),
            (308, "/target", true),
            (307, root.Replace("127.0.0.1", "localhost") + "/target", false),
        };
        foreach (var (status, location, sameOrigin) in cases)
        {
            var reply = await client.PostAsync<JsonElement>($"redirect?status={status}&to={location}", new { n = status });
            // Even after 303, which redirect handling often turns into a body-less GET, the target
            // must see POST with the same body, e.g. {"n":303}.
            Assert.Equal(("POST", $"{{\"n\":{status}}}", "application/json"), (reply.GetProperty("method").GetString(), reply.GetProperty("body").GetString(), reply.GetProperty("accept").GetString()));
            // The bearer header must reach the target only in the two same-origin cases.
            Assert.Equal(sameOrigin, reply.GetProperty("authorization").GetString().StartsWith("Bearer "));
        }
    }
}
