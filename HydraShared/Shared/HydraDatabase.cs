namespace HydraShared
{
    public static partial class Hydra
    {
        /// <summary>
        /// Opens the SQLite database at config:DatabasePath (default hydra.db in the exchange folder)
        /// and creates its schema when missing. Nothing is sent to Log Analytics.
        /// </summary>
        public static Task InitializeDatabaseConnectionAndLogAnalyticsAsync()
        {
            var path = Configuration?["config:DatabasePath"];
            return Entities.Repository.OpenDatabaseAsync(string.IsNullOrEmpty(path) ? Path.Combine(Config.LocalExchangePath, "hydra.db") : path);
        }
    }
}
