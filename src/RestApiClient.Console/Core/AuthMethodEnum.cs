/*
 * Authentication methods, with None as the zero default value.
 */
namespace RestApiClient.Console.Core;

public enum AuthMethodEnum
{
    None = 0,
    Basic,
    Bearer,
    ApiKey,
}
