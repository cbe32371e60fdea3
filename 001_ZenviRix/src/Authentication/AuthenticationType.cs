/*
 * Names the two ways of signing in: Windows and Xero.
 */
namespace ZenviRix.Authentication;

public enum AuthenticationType
{
    Windows,
    Xero
}
