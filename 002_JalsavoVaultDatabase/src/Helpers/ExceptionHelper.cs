/*
 * Guard methods that check a reference or a condition and throw the caller's chosen exception type
 * when the check fails. The exception is built by reflection, so TException needs a public
 * constructor that takes a single string, and the message is passed to that constructor. If no
 * such constructor exists, Activator throws its own exception instead of TException.
 */
namespace Jalsavo.Vault.Database.Helpers;

public static class ExceptionHelper
{
    public static void ExpectNull<TException>(object? reference, string message) where TException : Exception
    {
        if (reference != null)
        {
            throw (TException)Activator.CreateInstance(typeof(TException), message)!;
        }
    }

    public static void ExpectNotNull<TException>(object? reference, string message) where TException : Exception
    {
        if (reference == null )
        {
            throw (TException)Activator.CreateInstance(typeof(TException), message)!;
        }
    }

    public static void ExpectTrue<TException>(bool condition, string message) where TException : Exception
    {
        if (!condition)
        {
            throw (TException)Activator.CreateInstance(typeof(TException), message)!;
        }
    }
    
    public static void ExpectFalse<TException>(bool condition, string message) where TException : Exception
    {
        if (condition)
        {
            throw (TException)Activator.CreateInstance(typeof(TException), message)!;
        }
    }
}
