// Stand-in for the Norbeza accounting server (it can't be had here): a minimal API on the address given
// with --urls (127.0.0.1:5080 by default), state in memory, users and companies from norbeza-data.json.
// It answers what the client code calls, computed from what it is sent.
await Norbeza.NorbezaServer.Build(args).RunAsync();
