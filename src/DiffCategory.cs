using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin;

/// <summary>
/// Severity of a difference, which determines whether it is fixed automatically, kept, or reviewed.
/// </summary>
public enum DiffCategory
{
    HardStandard,  // mismatch on style/linetype/lweight/plotstyle/color/visibility → auto-fix
    Preserve,      // mismatch only on entity behavioral flags (locked/print/frozen pred…) → skip by default
    Review,        // mismatch on naming or structure (substring/unknown) → ambiguous, depends on mode
    Informational  // measurements only (area/block_name) — full standardization is scope-controlled
}
