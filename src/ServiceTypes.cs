/*
 * Startup kinds, numbered 0 to 4 in declared order, and the outcomes of a start attempt.
 */
namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy
{
    public enum ServiceStartup
    {
        Boot,
        System,
        Automatic,
        Manual,
        Disabled
    }

    public enum ActivateResult
    {
        Succeeded,
        Failed,
        ServiceNotInstalled,
        ServiceDisabled
    }

}
