/*
 * Abstracts reading a registry snapshot, writing video settings, and restoring a snapshot.
 */
using Microsoft.Win32;
using System.Text.Json;

namespace IxteRio.Launcher;

internal interface INativeClientRegistry {
    NativeRegistrySnapshot Read();
    void Write(ClientVideoSettings settings);
    void Restore(NativeRegistrySnapshot snapshot);
}
