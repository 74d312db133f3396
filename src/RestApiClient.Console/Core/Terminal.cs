namespace RestApiClient.Console.Core;

/// <summary>
/// Sortie normale (stdout) et diagnostics (stderr) de la CLI.
/// Regle : stdout garde le contrat scriptable (version plain, JSON machine-readable) ;
/// tout ce qui releve du message a l'utilisateur passe par stderr.
/// </summary>
public static class Terminal
{
    /// <summary>Ligne de sortie normale (scriptable) sur stdout.</summary>
    public static void Out(string text)
    {
        System.Console.Out.WriteLine(text);
    }

    /// <summary>Ligne d'erreur fonctionnelle sur stderr.</summary>
    public static void Error(string text)
    {
        System.Console.Error.WriteLine(text);
    }

    /// <summary>Diagnostic (session creee, etc.) : prefixe applicatif sur stderr.</summary>
    public static void Diagnostic(string message)
    {
        // Only diagnostics carry the application prefix, and Error writes its text unchanged. Both
        // go to stderr so stdout stays scriptable.
        System.Console.Error.WriteLine("restapi-client: " + message);
    }
}
