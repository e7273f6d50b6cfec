/*
 * The library's one short example. It does what a web application's startup does: registers the
 * client and the multi-instance support from appsettings.json, starts the host so that the options
 * are validated, checks the configuration, then runs one command and prints the JSON reply.
 */
using System;
using System.Linq;
using System.Text.Json;
using Dalnonix.Cmp.Client;
using Dalnonix.Cmp.Client.MultiInstances.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

// appsettings.json is read beside the program, whatever the working folder.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddDalnonixCmpClient();
builder.Services.AddDalnonixCmpMultiInstancesSupport();
using var host = builder.Build();
await host.StartAsync();

var client = host.Services.GetRequiredService<ICmpClient>();
var lineages = host.Services.GetRequiredService<ICmpLineageClient>();
var assets = host.Services.GetRequiredService<ICmpAssetClient>();
client.EnsureConfiguration();

// Settings such as --Dalnonix:Cmp:Client:UserSSOId=u1 are left to the configuration.
var command = args.Where(arg => !arg.StartsWith("--")).ToArray();
object Body(int index) => command.Length > index ? JsonSerializer.Deserialize<JsonElement>(command[index]) : null;

JsonElement? reply;
switch (command.FirstOrDefault())
{
    case "list" when command.Length == 1:
        reply = await lineages.List<JsonElement?>(null);
        break;
    case "track" when command.Length is 2 or 3:
        reply = await lineages.Track<JsonElement?>(command[1], Body(2));
        break;
    case "untrack" when command.Length == 3:
        reply = await lineages.UnTrack<JsonElement?>(command[1], command[2], null);
        break;
    case "asset" when command.Length == 2:
        reply = await assets.GetAssetMetadataById<JsonElement?>(Guid.Parse(command[1]), null);
        break;
    case "post" when command.Length is 2 or 3:
        reply = await client.PostAsync<JsonElement?>(command[1], Body(2));
        break;
    case "post-as" when command.Length is 3 or 4:
        var mapping = host.Services.GetRequiredService<IOptions<MultiInstancesOptions>>().Value.Mappings
            .Single(m => m.Application.ApplicationId == Guid.Parse(command[1]));
        reply = await client.PostAsync<JsonElement?>(mapping.CmpInstance, command[2], Body(3));
        break;
    default:
        Console.Error.WriteLine("usage: list | track <assetId> [json] | untrack <assetId> <trackingId> | asset <contentGuid>"
            + " | post <relativeUri> [json] | post-as <applicationId> <relativeUri> [json]");
        return 1;
}

Console.WriteLine(reply?.ToString() ?? "(empty reply)");
await host.StopAsync();
return 0;
