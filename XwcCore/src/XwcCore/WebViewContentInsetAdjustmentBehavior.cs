/// <summary>
/// Web view content inset adjustment modes; Automatic is zero.
/// </summary>
public enum WebViewContentInsetAdjustmentBehavior
{
    Automatic = 0,
    ScrollableAxes = 1,
    Never = 2,
    Always = 3
}
