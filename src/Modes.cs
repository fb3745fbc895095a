namespace ParryBosses
{
    /// <summary>
    /// StaggerFallback: when the plug-in's own stagger timer takes over from the boss's animation.
    /// </summary>
    internal enum StaggerFallbackMode
    {
        Always,
        Auto,
        Never
    }

    /// <summary>
    /// StaggerFlashMode: how MaterialFlashHelper colours the boss's renderers.
    /// </summary>
    internal enum FlashMode
    {
        PropertyBlock,
        Material
    }
}
