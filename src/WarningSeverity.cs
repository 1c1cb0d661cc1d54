/*
 * Three severity levels; Info is zero, the enum's default.
 */
namespace Ralsalio.Plugin
{
    public enum WarningSeverity
    {
        Info,
        Warning,
        Error
    }
}
