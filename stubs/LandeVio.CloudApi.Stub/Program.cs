// Stand-in for the LandeVio cloud API (another program, not in this repository): started with
// `dotnet run --project stubs/LandeVio.CloudApi.Stub -- --urls http://127.0.0.1:PORT`.
LandeVio.CloudApi.Stub.CloudApi.Build(args).Run();
