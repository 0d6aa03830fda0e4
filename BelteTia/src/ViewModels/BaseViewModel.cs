/*
 * Base for view models that notify bound views through PropertyChanged, either while setting a
 * field or by name alone.
 */
namespace BelteTia.ViewModels
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises the event every time, even when the value is unchanged; the
        /// name defaults to the calling property's name.
        /// </summary>
        public void RaisePropertyChanged<T>(ref T property, T value, [CallerMemberName] string propertyName = "")
        {
            property = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged(string name = null) => this.PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(name));
    }
}
