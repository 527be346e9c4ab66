namespace OverlayHUD
{
    /// <summary>
    /// Decides which destroyed-item notice is on screen and since when.
    /// </summary>
    sealed class NativeAlertLifetime
    {
        NativeHudState.DestroyedItemAlert last;
        internal NativeHudState.DestroyedItemAlert Current;
        internal double ShownAt;

        /// <summary>
        /// Each alert instance is taken once: shown when it arrives while enabled, and never later,
        /// so one that arrives while disabled is dropped. The notice clears when disabled, and 6 s
        /// after ShownAt, where NativeAlertLayout.Opacity reaches 0.
        /// </summary>
        internal void Update(NativeHudState.DestroyedItemAlert alert, bool enabled, double now)
        {
            if (alert != null && alert != last)
            {
                last = alert;
                if (enabled) { Current = alert; ShownAt = now; }
            }
            if (!enabled || now - ShownAt >= 6d) Current = null;
        }
    }
}
