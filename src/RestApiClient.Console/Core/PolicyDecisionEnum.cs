/*
 * Policy decision outcomes, with Allow as the zero default value.
 */
namespace RestApiClient.Console.Core;

public enum PolicyDecisionEnum
{
    Allow = 0,
    Unknown,
    Deny,
}
