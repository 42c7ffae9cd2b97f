/*
 * An immutable outcome carrying a success flag, a message and an auto-spawn-stop flag defaulting
 * to false.
 */
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using OmsiHook;

namespace RalmeTo.Services;

internal readonly record struct WheelchairPrepareResult(
    bool Success,
    string Message,
    bool AutoSpawnStopHandled = false);
