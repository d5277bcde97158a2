namespace TalleTia.Core.Services;

/// <summary>
/// Protocol configuration kept in the app's data folder; the licence vault is built with it.
/// </summary>
public sealed class ProtocolConfigurationService
{
    public ProtocolConfigurationService(string dataDirectory)
    {
    }
}
