using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>The body of a 406: the API versions that did not match.</summary>
public class NotAcceptableRestErrorContract
{
    public string? Message { get; set; }
    public string? ClientApiVersion { get; set; }
    public string? MinimumApiVersion { get; set; }
    public string? ControllerApiVersion { get; set; }

    /// <summary>A body that is not such JSON is kept whole as the message.</summary>
    public static NotAcceptableRestErrorContract FromBody(string body)
    {
        try
        {
            return body.ToObject<NotAcceptableRestErrorContract>();
        }
        catch (FormatException)
        {
            return new NotAcceptableRestErrorContract { Message = body };
        }
    }
}

/// <summary>The body of a 412 during sign-in: on-boarding needs a one-time code, or failed.</summary>
public class OnBoardingRestErrorContract
{
    public bool OtpRequired { get; set; }
    public string? OtpMessage { get; set; }
    public string? Username { get; set; }
    public string? Message { get; set; }
}
