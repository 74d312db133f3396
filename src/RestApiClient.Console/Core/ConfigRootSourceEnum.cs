/*
 * Configuration root sources, with Override as the zero default value.
 */
namespace RestApiClient.Console.Core;

public enum ConfigRootSourceEnum
{
    Override = 0,
    Environment,
    Local,
    Home,
}
