namespace RestApiClient.Console.Core;

/// <summary>une session active ou archivee d'un service</summary>
public sealed class SessionInfo {
  /// <summary>identifiant court de la session</summary>
  public required string Id { get; set; }

  /// <summary>date de demarrage</summary>
  public DateTime StartedAt { get; set; }

  /// <summary>date du dernier appel enregistre ou du demarrage</summary>
  public DateTime LastActivityAt { get; set; }

  /// <summary>date de fin renseignee a l'archivage</summary>
  public DateTime? EndedAt { get; set; }

  /// <summary>
  /// nom du jsonl de la session, absent d'une session creee avant ce champ
  /// </summary>
  public string? JournalFile { get; set; }

  /// <summary>
  /// nom exact du jsonl de la session : celui consigne si present, id.jsonl
  /// sinon
  /// </summary>
  public string JournalFileName() {
    // an empty string counts as absent.
    if (!string.IsNullOrEmpty(JournalFile)) {
      return JournalFile;
    }
    return Id + ".jsonl";
  }

  /// <summary>etat derive de la date de fin et de l'inactivite</summary>
  public SessionStateEnum State(int inactivityMinutes, DateTime now) {
    // an ended session stays Ended regardless of activity.
    if (EndedAt != null) {
      return SessionStateEnum.Ended;
    }
    // the comparison is strict: with 30 minutes, exactly 30:00 idle is Active and 30:01 is
    // Expired; now and LastActivityAt must be of the same kind.
    return now - LastActivityAt > System.TimeSpan.FromMinutes(inactivityMinutes)
      ? SessionStateEnum.Expired
      : SessionStateEnum.Active;
  }
}
