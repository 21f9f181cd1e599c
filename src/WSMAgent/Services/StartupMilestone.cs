/*
 * Startup milestones numbered 0 to 3 in the order they are declared.
 */
namespace WSMAgent.Services
{
    public enum StartupMilestone
    {
        LogonStart = 0,
        ProfileLoaded = 1,
        GpoFinished = 2,
        ShellReady = 3
    }
}
