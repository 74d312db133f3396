/*
 * Session states, lowercased by SessionCommand for text and JSON output.
 */
namespace RestApiClient.Console.Core;

public enum SessionStateEnum
{
    Active = 0,
    Expired,
    Ended,
}
