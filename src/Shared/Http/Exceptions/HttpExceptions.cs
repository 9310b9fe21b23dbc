namespace Shared.Http.Exceptions;

/// <summary>A REST answer with a status code outside 2xx; Body is the answer's text.</summary>
public class HttpException(int statusCode, string body, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string Body { get; } = body;
}

public class HttpSeeOtherException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

public class HttpUnauthorizedException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

/// <summary>402: the controller's user licences are used up.</summary>
public class HttpLicenseException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

public class HttpNotFoundException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

public class HttpNotAllowedException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

/// <summary>406: the controller does not accept this client's API version.</summary>
public class HttpNotAcceptableException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

/// <summary>412: sign-in needs a further step; Body says which.</summary>
public class HttpPreconditionFailedException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

public class HttpInternalServerError(int statusCode, string body, string message) : HttpException(statusCode, body, message);
