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
        /// <summary>US government cloud installations set up after this date cannot switch disk types.</summary>
        public static DateTime NoDiskTypeSwitchingDate { get; set; } = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>Service principal secrets ending within this many days are reported.</summary>
        public static int SpReminderDays { get; set; } = 30;
        /// <summary>Months between two service principal reminders to the same user.</summary>
        public static int SpReminderIntervalMonth { get; set; } = 3;
    }
}
