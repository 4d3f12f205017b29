namespace HydraShared
{
    public static partial class Hydra
    {
        public static Task InitializeDatabaseConnectionAndLogAnalyticsAsync() => throw new NotImplementedException("Repository: store and query every entity in a SQLite database");
    }
}
