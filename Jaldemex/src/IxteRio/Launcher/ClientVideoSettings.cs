using Microsoft.Win32;

namespace IxteRio.Launcher;

/// <summary>
/// What the hub sets in the client. A null SoundOn or English is one the client has not stored.
/// </summary>
internal sealed record ClientVideoSettings(int Resolution, int WindowMode, int Language, bool? SoundOn, bool? English) {
    internal static readonly ClientVideoSettings Default = new(5, 1, 0, null, null);
}

internal sealed record NativeRegistryValue(bool Exists, RegistryValueKind Kind, object? Value);

/// <summary>
/// The client's three registry values as they stood, so that Restore can put back even a missing
/// one.
/// </summary>
internal sealed record NativeRegistrySnapshot(NativeRegistryValue Resolution, NativeRegistryValue WindowMode, NativeRegistryValue Language);
