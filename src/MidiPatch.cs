/*
 * Immutable value identifying one patch; with-expressions copy it rather than modify it.
 */
namespace MmmStudio
{
    readonly record struct MidiPatch(int Bank, int Program, bool Percussion);
}
