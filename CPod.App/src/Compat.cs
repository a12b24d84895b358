// Runtime APIs that net48 and Mono lack, with the same names and semantics.
namespace System.Windows.Forms
{
    /// <summary>The DPI awareness modes of newer Windows Forms.</summary>
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }

    internal static class ApplicationCompat
    {
        extension(Application)
        {
            /// <summary>net48 takes DPI awareness from the manifest, not at run time: the request
            /// is declined, as newer Windows Forms declines it once a window exists.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}

namespace System
{
    internal static class ArrayCompat
    {
        extension(Array)
        {
            public static void Fill<T>(T[] array, T value, int startIndex, int count)
                => array.AsSpan(startIndex, count).Fill(value);
        }
    }
}
