namespace Titan.Launcher;

internal static class Artwork
{
    internal static string TrustedPublicKey() => Jaldemex.HubFiles.Resource("titan.pem");
}
