/*
 * The states a product package can be in, from catalog status through download and install
 * progress to error.
 */
namespace JalneLia.Models
{
    public enum ProductStates
    {
        Unknown = 0,
        NotInstalled,
        InstallAvailable,
        UpdateAvailable,
        UpToDate,
        Queued,
        WaitingForInstall,
        Downloading,
        ReadyForInstall,
        Installing,
        Uninstalling,
        Current,
        Error
    }
}
