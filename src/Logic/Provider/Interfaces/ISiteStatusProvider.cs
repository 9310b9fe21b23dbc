namespace Shared.Client.Logic.Provider.Interfaces;

public interface ISiteStatusProvider
{
    bool Suspended { get; }
}
