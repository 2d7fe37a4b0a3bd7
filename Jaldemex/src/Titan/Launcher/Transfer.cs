namespace Titan.Launcher;

// One unit of work handed to the UI.
internal sealed record Transfer(
    string Phase,
    long   Done,
    long   Total,
    string File   = "",
    double Speed  = 0);
