/*
 * Stand-in for the phone's Microsoft.Phone.Shell: the idle detection setting, which has nothing to
 * switch off on a desktop.
 */
namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public class PhoneApplicationService
    {
        public static PhoneApplicationService Current { get; } = new PhoneApplicationService();

        public IdleDetectionMode UserIdleDetectionMode { get; set; }
    }
}
