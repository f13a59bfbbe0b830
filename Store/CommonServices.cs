namespace Store
{
    /// <summary>
    /// Values read from UserSettings.xml at start, shared by the rest of the program.
    /// </summary>
    public static class CommonServices
    {
        public static string ComPort;
        public static string StorePath;
        public static string EcrType;
        public static int PluNumber;
        public static string MrpPath;
        public static string WholeStorePath;
    }
}
