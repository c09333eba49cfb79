/*
 * Record holding one launchable app's name, launch target and paths.
 */
namespace Jalvotia.Search;

public sealed record AppEntry(
    string Name,
    string LaunchTarget,
    string IconPath,
    string RevealPath,
    bool IsShellTarget);
