/*
 * Starts the platform stand-in: dotnet run --project stubs/CmpPlatform --urls http://127.0.0.1:5080
 */
using Dalnonix.Cmp.Platform;

CmpPlatformServer.Create(args).Run();
