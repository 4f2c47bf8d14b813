/*
 * Names four stage categories, plus Other.
 */
namespace CustomTimer.Core;

internal enum StageCategory
{
    Museum,
    Manor,
    Arctic,
    Wizard,
    Other
}
