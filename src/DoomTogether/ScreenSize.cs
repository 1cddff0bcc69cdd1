/*
 * Three screen size choices, listed from smallest to largest.
 */
namespace DoomTogether
{
    internal enum ScreenSize
    {
        Small,
        Medium,
        Large
    }
}
