namespace ConfigureIIS
{
    internal static class Logger
    {
        public static void Log(string msg) { }
    }
}
