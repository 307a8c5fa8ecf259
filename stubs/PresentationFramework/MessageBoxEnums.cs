// Stand-in for the WPF assembly PresentationFramework, which Mono does not have. It holds only
// the two enums that DeviceData.ShowMessage passes on, with the members SWSMessageBox uses and
// WPF's numbers.
namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4
    }

    public enum MessageBoxImage
    {
        None = 0,
        Error = 16,
        Question = 32,
        Warning = 48,
        Information = 64
    }
}
