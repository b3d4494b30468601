using System;

namespace PelraNor.Monocle.Core;

/// <summary>
/// The version label of the start page's splash slot, as a
/// pure core value.
/// </summary>
public static class SplashSlot
{
    /// <summary>
    /// The visible version an owner reads on the start page: exactly
    /// "Version M.m.b" built from a four-part version, the Revision
    /// (4th part) omitted and a missing Build shown as 0. A missing
    /// version is honestly "Version unknown", never a guessed number.
    /// </summary>
    public static string VersionLabel(Version? version)
    {
        if (version is null)
        {
            return "Version unknown";
        }
        // Version.Build is -1 when only two parts were given, shown as 0.
        var build = version.Build >= 0 ? version.Build : 0;
        return "Version " + version.Major + "." + version.Minor + "." + build;
    }

    /// <summary>Convenience: the label of an assembly's version.</summary>
    public static string VersionLabelFor(System.Reflection.Assembly? assembly)
    {
        if (assembly is null)
        {
            return "Version unknown";
        }
        return VersionLabel(assembly.GetName().Version);
    }
}
