using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Ralsalio.Plugin
{
    /// <summary>Классификация статуса стиля/slot'а относительно текущего шаблона.</summary>
    public enum StyleStatus
    {
        Exact,                  // имя + геометрия совпадают
        SafeNormalize,          // имя совпадает, геометрия отличается — можно пере-назначить
        MissingCreate,          // нет в проекте, но есть в шаблоне (safe — только добавить)
        ConflictReview,         // имя + геометрия различаются (fingerprint mismatch, требует ревью)
        Unmatched,              // стиль есть только в проекте
        Skip,                   // the user chose to leave the style as it is
    }
}
