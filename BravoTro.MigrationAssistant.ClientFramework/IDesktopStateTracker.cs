/*
 * Receives three separate desktop states as booleans: logged on, locked and screen saver active.
 */
namespace BravoTro.MigrationAssistant.ClientFramework
{
    public interface IDesktopStateTracker
    {
        void SetLoggedOnState(bool isLoggedOn);

        void SetLockedState(bool isLocked);

        void SetScreenSaverState(bool isActive);
    }
}
