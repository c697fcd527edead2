namespace OpenRouterProxy;

/// <summary>
/// The action of --hosts enable|disable|status.
/// </summary>
public enum HostsAction
{
    Enable,
    Disable,
    Status
}
