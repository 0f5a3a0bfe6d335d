using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CALVATOR.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private string Name { get; set; } = string.Empty;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A helper method that compares the current vs. new value, 
        /// calls the setter and triggers a PropertyChanged.
        /// </summary>
        protected virtual bool SetTrackedValue<T>(T currentValue, T newValue,Action<T> setter, [CallerMemberName] string propertyName = "")
        {
            // Equals treats two nulls as equal. When equal, neither the setter nor PropertyChanged
            // runs and false is returned.
            if (Equals(currentValue, newValue))
                return false;

            setter(newValue);
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
