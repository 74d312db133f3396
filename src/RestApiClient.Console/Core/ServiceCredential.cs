namespace RestApiClient.Console.Core;

/// <summary>valeurs secretes d'un service</summary>
public sealed class ServiceCredential {
  /// <summary>utilisateur (basic)</summary>
  public string? UserName { get; set; }

  /// <summary>mot de passe (basic)</summary>
  public string? Password { get; set; }

  /// <summary>jeton secret (apikey/bearer)</summary>
  public string? Token { get; set; }
}
