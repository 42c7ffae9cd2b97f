/*
 * Immutable value with value equality, holding a status code plus counts of captured, dropped and
 * failed frames, recoveries and the latest sequence.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;

namespace CitelnaPrahaLCD;

internal readonly record struct NativeGpuDiagnostics(
    uint Status,
    ulong FramesCaptured,
    ulong FramesDroppedNoBuffer,
    ulong FrameErrors,
    ulong ProcessRecoveries,
    ulong LatestSequence);
