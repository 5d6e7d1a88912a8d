namespace Quavador.Libraries.Utilities
{
    // Handler for the config changed event
    public delegate void ConfigChangedHandler();
}
