/*
 * Three-state tracing switch: -1 defers to the system setting, 0 disables, 1 enables.
 */
namespace Quavador.Libraries.Utilities.Enums
{
    public enum PerfTracing
    {
        UseSystemSetting = -1,
        Disable = 0,
        Enable = 1
    }
}
