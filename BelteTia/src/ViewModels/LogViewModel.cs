/*
 * Defines the log page as a plain PageViewModel with no added members.
 */
namespace BelteTia.ViewModels;

public class LogViewModel : PageViewModel {
    public LogViewModel(MainViewModel mvm) : base(mvm) { }
}
