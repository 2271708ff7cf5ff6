// Stand-in for the CMS host program (not the real host). Start:
// dotnet run --project stubs/NorreRo.Host -- --urls http://127.0.0.1:5080
await NorreRo.Host.HostApp.Build(args).RunAsync();
