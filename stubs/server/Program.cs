// Stand-in for the back office: starts the stub server on the data file named on the command line,
// or on data.json beside it.
using LormeMex.StubServer;

var dataFile = args.FirstOrDefault(arg => !arg.StartsWith("--", StringComparison.Ordinal) && arg.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
    ?? Path.Combine(AppContext.BaseDirectory, "data.json");
var app = BackOffice.Build(args, dataFile, () => DateTimeOffset.UtcNow);
await app.RunAsync();
