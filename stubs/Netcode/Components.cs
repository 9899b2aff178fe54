// Stand-in for Unity's Netcode for GameObjects components namespace.

namespace Unity.Netcode.Components
{
    /// <summary>
    /// src/ imports Unity.Netcode.Components but uses none of its components (runners publish their
    /// pose through their own NetworkVariables); this empty marker keeps the import valid.
    /// </summary>
    public static class NetcodeComponents
    {
    }
}
