namespace Shared.Service.Interfaces;

/// <summary>
/// A program run as a system service: it drives itself and takes its commands from a listener.
/// </summary>
public interface ISystemService
{
    Task StartService(bool blocking = false);
}
