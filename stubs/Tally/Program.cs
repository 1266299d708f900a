// Stand-in for a running Tally with "Tally as Server" on (Tally can't be had here). It answers the
// XML collection requests the Migration Hub sends from a Tally XML export file it is given:
//   dotnet run --project stubs/Tally -- --file export.xml [--urls http://127.0.0.1:9000]
await Tally.TallyServer.Build(args).RunAsync();
