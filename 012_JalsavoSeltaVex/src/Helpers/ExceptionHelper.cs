namespace Jalsavo.SeltaVex.Helpers;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

/// <summary>
/// Exception helper docs
/// </summary>
public static class ExceptionHelper
{
    /// <summary>
    /// Throws a specified exception if the given value is null.
    /// </summary>
    /// <param name="value">The value to check for null.</param>
    /// <param name="message">Optional custom error message.</param>
    /// <param name="paramName">The name of the parameter being checked (auto-detected).</param>
    /// <param name="callerMethodName">The name of the method where this method is called (auto-detected).</param>
    /// <typeparam name="TException">The type of exception to throw.</typeparam>
    /// <exception cref="TException">Thrown when the value is null.</exception>
    public static void ThrowIfNull<TException>([NotNull] this object? value,
        string? message = null,
        [CallerArgumentExpression(nameof(value))]
        string? paramName = null,
        [CallerMemberName] string? callerMethodName = null) where TException : Exception
    {
        if (value is null)
        {
            // paramName holds the caller's argument expression text, such as "user.Name", and is
            // used when no message is given.
            var errorMessage = message ?? $"'{paramName}' cannot be null (called from: {callerMethodName}).";
            // TException needs a public constructor that takes a single string; without one,
            // Activator throws MissingMethodException instead of the intended exception.
            throw (TException)Activator.CreateInstance(typeof(TException), errorMessage)!;
        }
    }

    /// <summary>
    /// Throws a specified exception if the given value is null.
    /// </summary>
    /// <param name="value">The value to check for null.</param>
    /// <param name="message">Optional custom error message.</param>
    /// <param name="paramName">The name of the parameter being checked (auto-detected).</param>
    /// <param name="callerMethodName">The name of the method where this method is called (auto-detected).</param>
    /// <typeparam name="TException">The type of exception to throw.</typeparam>
    /// <exception cref="TException">Thrown when the value is null.</exception>
    public static TValue ThrowIfNull<TException, TValue>( [NotNull] this TValue? value,
        string? message = null,
        [CallerArgumentExpression(nameof(value))]
        string? paramName = null,
        [CallerMemberName] string? callerMethodName = null) where TException : Exception
    {
        if (value is null)
        {
            // The same fallback message is used here, and the non-null value is returned so the
            // check can be chained inline.
            var errorMessage = message ?? $"'{paramName}' cannot be null (called from: {callerMethodName}).";
            throw (TException)Activator.CreateInstance(typeof(TException),errorMessage)!;
        }

        return value;
    }

    /// <summary>
    /// Throws an ArgumentException if the given value is null.
    /// </summary>
    /// <param name="value">The value to check for null.</param>
    /// <param name="message">Optional custom error message.</param>
    /// <param name="paramName">The name of the parameter being checked (auto-detected).</param>
    /// <param name="callerMethodName">The name of the method where this method is called (auto-detected).</param>
    /// <exception cref="ArgumentException">Thrown when the value is null.</exception>
    public static void ThrowIfNull(
        [NotNull] this object? value,
        string? message = null,
        [CallerArgumentExpression(nameof(value))]
        string? paramName = null,
        [CallerMemberName] string? callerMethodName = null)
    {
        if (value is null)
        {
            var errorMessage = message ?? $"'{paramName}' cannot be null (called from: {callerMethodName}).";
            // ArgumentException is thrown here instead of ArgumentNullException, with paramName
            // set to the caller's expression text.
            throw new ArgumentException(errorMessage, paramName);
        }
    }
}
