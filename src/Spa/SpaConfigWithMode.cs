namespace Shared.Client.Spa;

/// <summary>Single packet authorization settings of a site: the knock mode, key name and key.</summary>
public class SpaConfigWithMode
{
    public string Mode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Key { get; set; } = "";
}
