namespace Shared.Client.Logic.Exceptions;

/// <summary>The controller and this client speak no common API version.</summary>
public class ApiVersionIncompatibleException : Exception
{
    public ApiVersionIncompatibleException(string message) : base(message)
    {
    }

    public ApiVersionIncompatibleException(string message, Exception inner) : base(message, inner)
    {
    }
}
