/*
 * A stand-in for the platform's token server and API, which cannot be had here; it is not the
 * platform. Everything is kept in memory. Clients (client id to secret) and Assets (content guid to
 * its metadata) come from configuration. The token endpoint issues random bearer tokens for
 * configured clients; the API, under /v3/ and under /organizations/{org}/, keeps one set of
 * lineages for each and takes a token it issued or an X-USER-SSO-ID header.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Dalnonix.Cmp.Platform;

public static class CmpPlatformServer
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
        var tokens = new ConcurrentDictionary<string, bool>();
        // Organisation ("" for /v3/) to lineage id to lineage.
        var lineages = new ConcurrentDictionary<string, ConcurrentDictionary<string, Dictionary<string, object>>>();

        app.MapPost("/o/oauth2/v1/token", (TokenRequest request) =>
        {
            var secret = app.Configuration[$"Clients:{request.Client_Id}"];
            if (request.Grant_Type != "client_credentials" || string.IsNullOrEmpty(secret) || secret != request.Client_Secret)
            {
                return Results.Unauthorized();
            }

            var token = Guid.NewGuid().ToString("N");
            tokens[token] = true;
            // The stub reports a 3600-second lifetime, but tokens keeps each token for the life of
            // the process and the API filter goes on accepting it. An OAuth 2.0 server stops
            // accepting an access token once its expires_in has run out.
            return Results.Json(new { token_type = "Bearer", access_token = token, expires_in = 3600 });
        });

        foreach (var api in new[] { app.MapGroup("/v3"), app.MapGroup("/organizations/{org}") })
        {
            api.AddEndpointFilter(async (context, next) =>
            {
                var headers = context.HttpContext.Request.Headers;
                var authorization = headers.Authorization.ToString();
                var bearer = authorization.StartsWith("Bearer ") && tokens.ContainsKey(authorization["Bearer ".Length..]);
                return bearer || !string.IsNullOrEmpty(headers["X-USER-SSO-ID"]) ? await next(context) : Results.Unauthorized();
            });

            api.MapPost("/assets/{assetId}/lineages", async (HttpRequest request, string assetId) =>
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                var lineage = body.Length == 0
                    ? new Dictionary<string, object>()
                    : JsonSerializer.Deserialize<Dictionary<string, object>>(body);
                lineage["id"] = Guid.NewGuid().ToString("N");
                lineage["assetId"] = assetId;
                Organisation(request).TryAdd((string)lineage["id"], lineage);
                return Results.Created($"{request.Path}/{lineage["id"]}", lineage);
            });

            api.MapGet("/asset-lineages", (HttpRequest request) => Results.Json(Organisation(request).Values));

            api.MapDelete("/assets/{assetId}/lineages/{trackingId}", (HttpRequest request, string assetId, string trackingId) =>
            {
                var stored = Organisation(request);
                return stored.TryGetValue(trackingId, out var lineage) && (string)lineage["assetId"] == assetId && stored.TryRemove(trackingId, out _)
                    ? Results.NoContent()
                    : Results.NotFound();
            });

            api.MapGet("/asset-urls/{id}", (Guid id) =>
            {
                var asset = app.Configuration.GetSection("Assets").GetChildren()
                    .FirstOrDefault(a => Guid.TryParse(a.Key, out var key) && key == id);
                if (asset == null)
                {
                    return Results.NotFound();
                }

                var metadata = asset.GetChildren().ToDictionary(field => field.Key, field => (object)field.Value);
                metadata["id"] = id;
                return Results.Json(metadata);
            });
        }

        return app;

        ConcurrentDictionary<string, Dictionary<string, object>> Organisation(HttpRequest request) =>
            lineages.GetOrAdd(request.RouteValues["org"] as string ?? "", _ => new ConcurrentDictionary<string, Dictionary<string, object>>());
    }

    private record TokenRequest(string Client_Id, string Client_Secret, string Grant_Type);
}
