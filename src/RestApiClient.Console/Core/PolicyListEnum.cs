/*
 * Policy list kinds, with Allow as the zero default value.
 */
namespace RestApiClient.Console.Core;

public enum PolicyListEnum
{
    Allow = 0,
    Deny,
    Redact,
}
