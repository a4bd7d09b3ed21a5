/*
 * Lists two corner rounding choices for the launcher, Round and RoundSmall.
 */
namespace ThymeApp
{
    public enum LauncherCornerStyle
    {
        Round,
        RoundSmall,
    }
}
