/*
 * Holds the free-text parts of one diagnostics report, each posted as its own field.
 */
namespace Ixtelin.Analytics
{
    public class DiagnosticsInfo
    {
        public string Source { get; set; }

        public string Title { get; set; }

        public string Detail { get; set; }

        public string Actions { get; set; }
    }
}
