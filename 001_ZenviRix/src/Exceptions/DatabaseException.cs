using System;

namespace ZenviRix.Exceptions;

/// <summary>
/// Thrown when the local document store can't be used.
/// </summary>
public class DatabaseException : Exception
{
    public DatabaseException(string message) : base(message)
    {
    }
}
