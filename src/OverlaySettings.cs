/*
 * Holds one static table per overlay setting, each mapping a string key to an integer, shared
 * across the assembly.
 */
using System.Collections.Generic;

class OverlaySettings
{
    /// <summary>
    /// These fields have no initializers, so each stays null until a dictionary is assigned.
    /// </summary>
    internal static Dictionary<string, int> Help;
    internal static Dictionary<string, int> Width;
    internal static Dictionary<string, int> Height;
    internal static Dictionary<string, int> XPos;
    internal static Dictionary<string, int> YPos;
    internal static Dictionary<string, int> TextColor;
    internal static Dictionary<string, int> ImageTransparency;
    internal static Dictionary<string, int> BackgroundTransparency;
    internal static Dictionary<string, int> FontSize;
    internal static Dictionary<string, int> FontHorzScalingFactor;
    internal static Dictionary<string, int> FontVertScalingFactor;
}
