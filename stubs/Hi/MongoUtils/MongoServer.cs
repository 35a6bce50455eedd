// Stand-in for the local MongoDB server that SingleUserApp.AppBegin starts (an outside program,
// not in the repository): Run starts nothing and returns a handle that only remembers its options.
namespace Hi.MongoUtils;

public sealed class MongoRunnerOptions
{
    public int MongoPort { get; set; }
}

public sealed class MongoServer : IDisposable
{
    public static MongoServer? Default { get; set; }

    public MongoRunnerOptions Options { get; }

    MongoServer(MongoRunnerOptions options) => Options = options;

    public static MongoServer Run(MongoRunnerOptions options) => new(options);

    public void Dispose()
    {
    }
}
