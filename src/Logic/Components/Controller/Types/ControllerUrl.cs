namespace Shared.Client.Logic.Components.Controller.Types;

public record ControllerUrl(Uri Url)
{
    /// <summary>
    /// Gives the bare URL rather than the record's generated "ControllerUrl { Url = ... }" form.
    /// </summary>
    public override string ToString() => Url.ToString();
}
