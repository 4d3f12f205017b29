namespace HydraShared
{
    /// <summary>
    /// Process-wide settings of the portal and the worker engine.
    /// </summary>
    public static class Config
    {
        public static string HydraIndex { get; set; } = "0";
        public static bool UseLocalDbUserSessions { get; set; }
        public static string LocalExchangePath { get; set; }
        public static DateTime NoDiskTypeSwitchingDate { get; set; }
        public static int SpReminderDays { get; set; }
        public static int SpReminderIntervalMonth { get; set; }
    }
}
