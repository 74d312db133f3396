/*
 * Types of session events, starting with SessionStarted as zero.
 */
namespace RestApiClient.Console.Core;

public enum SessionEventTypeEnum
{
    SessionStarted = 0,
    SessionEnded,
    Invoke,
}
