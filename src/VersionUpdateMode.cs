/*
 * Two update modes; the default value is SoftUpdate, the zero member.
 */
namespace ObveRa.Common
{
    public enum VersionUpdateMode
    {
        SoftUpdate,
        Deprecated,
    }
}
