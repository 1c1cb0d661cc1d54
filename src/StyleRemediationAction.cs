/*
 * Declares five remediation choices for a style; Skip is zero, the enum's default value.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Ralsalio.Plugin.Resources;

namespace Ralsalio.Plugin
{
    public enum StyleRemediationAction
    {
        Skip,
        CreateOnly,
        UpdateInPlace,
        ReassignToTarget,
        ReassignThenPurge,
    }
}
