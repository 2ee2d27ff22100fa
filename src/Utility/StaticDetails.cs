namespace PairingTrayApp.Utility
{
    public static class StaticDetails
    {
        // Prefix of a phone's data message: DATA|...
        public const string dataStartingPattern = "DATA|";
    }
}
