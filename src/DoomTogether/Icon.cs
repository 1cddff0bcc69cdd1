using UnityEngine;

namespace DoomTogether;

/// <summary>
/// The demon mask in the row of mod icons along the bottom right, drawn rather than shipped.
/// </summary>
internal static class Icon
{
    /// <summary>The mask, 16 by 16, one letter per pixel.</summary>
    public static readonly string[] Pixels =
    {
        "................",
        ".W............W.",
        ".GW..........WG.",
        ".gGW........WGg.",
        "..gGKKKKKKKKGg..",
        "..KKRRRRRRRRKK..",
        ".KRRRRRRRRRRRRK.",
        ".KRKKRRRRRRKKRK.",
        ".KRKYYKRRKYYKRK.",
        ".KRRKKRRRRKKRRK.",
        ".KrRRRRKKRRRRrK.",
        ".KrRKKKKKKKKRrK.",
        ".KrKWKWKKWKWKrK.",
        "..KrKKKKKKKKrK..",
        "...KrrrrrrrrK...",
        "....KKKKKKKK....",
    };
}
