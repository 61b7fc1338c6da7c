// Stand-in for WPF's System.Windows.Application (PresentationFramework), which Mono lacks.
// It holds only what AutoUpdateManager.Exit() names; WPF does not run here, so no application is ever created.
namespace System.Windows
{
    public class Application : Threading.DispatcherObject
    {
        public static Application Current { get; }

        public void Shutdown() => Dispatcher.InvokeShutdown();
    }
}
