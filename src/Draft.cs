/*
 * Notes are placed and measured in beats, and each part gets its percussion flag and program from
 * its slot unless they are set explicitly.
 */
using System.Collections.Generic;

namespace MmmStudio;

record Note(double Beat, double Length, int Pitch, int Velocity);
record Part(string Name, int Slot, List<Note> Notes, int? InstrumentProgram = null, bool? Drum = null)
{
    internal bool IsPercussion => Drum ?? Slot is 0 or 3 or 4;
    /// <summary>
    /// An explicit InstrumentProgram wins. Otherwise slot 1 gives 33, slot 2 gives 27, and any
    /// other slot gives 0.
    /// </summary>
    internal int Program => InstrumentProgram ?? Slot switch
    {
        1 => 33,
        2 => 27,
        _ => 0,
    };
}
record Draft(int Tempo, double Seconds, List<Part> Parts);
