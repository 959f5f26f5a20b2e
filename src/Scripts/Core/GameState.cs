namespace Waterline
{
    public enum Phase { Day, Dusk, Night, Epilogue }
    public enum Fate { Unknown, Guest, Helped, Refused, Expelled, Gone, Drowned }
    public static class WaterlineInfo { public const string Version = "0.1.0"; }
}
