using System.Windows;

namespace Sap.Plc.Common.Utilities.AppLifecycle
{
    /// <summary>
    /// Creates and closes the windows of the calling application; the caller hands it in.
    /// </summary>
    public interface IManagableWindow
    {
        /// <summary>
        /// Creates a window of type T that is not shown, with the given data context.
        /// </summary>
        T CreateHiddenWindow<T>(object dataContext) where T : Window, new();

        void Close(Window window);
    }
}
