/*
 * Holds the signed-in user, machine name, IP address and join type as bindable strings; every
 * setter goes through Set, which raises PropertyChanged only when the stored value actually
 * changes.
 */
using System.ComponentModel;

namespace Dalvoza.Models
{
    public class SystemInfo : INotifyPropertyChanged
    {
        private string _currentUser = string.Empty;
        private string _machineName = string.Empty;
        private string _ipAddress = string.Empty;
        private string _joinType = string.Empty;

        public string CurrentUser
        {
            get => _currentUser;
            set => Set(ref _currentUser, value);
        }

        public string MachineName
        {
            get => _machineName;
            set => Set(ref _machineName, value);
        }

        public string IPAddress
        {
            get => _ipAddress;
            set => Set(ref _ipAddress, value);
        }

        public string JoinType
        {
            get => _joinType;
            set => Set(ref _joinType, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Compares with object.Equals, so assigning an equal string again raises no event;
        /// CallerMemberName fills prop with the calling property's name, for example MachineName.
        /// </summary>
        private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? prop = null)
        {
            if (!Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            }
        }
    }
}
