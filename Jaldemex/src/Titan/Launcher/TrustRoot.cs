/*
 * Returns the titan.pem resource from Jaldemex.HubFiles as the trusted public key.
 */
namespace Titan.Launcher;

internal static class TrustRoot
{
    internal static string TrustedPublicKey() => Jaldemex.HubFiles.Resource("titan.pem");
}
