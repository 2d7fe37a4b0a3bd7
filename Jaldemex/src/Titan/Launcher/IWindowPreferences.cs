/*
 * Captures window preference values by key and writes them back.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Titan.Launcher;

internal interface IWindowPreferences {
    Dictionary<string, int?> Capture();
    void Write(IReadOnlyDictionary<string, int?> values);
}
