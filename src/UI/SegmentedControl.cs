/*
 * Exposes Program.Segmented here, passing labels and per-item pixel width through unchanged.
 */
namespace ValmeLia.UI
{
    public class SegmentedControl : Program.Segmented
    {
        public SegmentedControl(string[] items, int itemWidthPx) : base(items, itemWidthPx) { }
    }
}
