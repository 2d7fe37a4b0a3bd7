namespace Jaldemex {
    internal static class GameLinks {
        /// <summary>
        /// The page a game's register or shop button opens in the system browser.
        /// </summary>
        internal static string For(string game, string kind) => (game, kind) switch {
            ("ixterio", "register") => "https://ixterio.example/registration/",
            ("ixterio", "shop") => "https://ixterio.example/donate/",
            ("titan", "register") => "https://ixterio.example/mobile/?auth=register",
            ("titan", "shop") => "https://ixterio.example/mobile/donate/",
            ("pokemon", "register" or "shop") => "https://melnedor.example/",
            _ => throw new ArgumentException("Destino desconhecido: " + game + " " + kind)
        };
    }
}
