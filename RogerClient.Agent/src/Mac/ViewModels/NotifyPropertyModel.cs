using AppKit;
using CoreImage;
using Foundation;
using Microsoft.Extensions.Localization;
using RogerClient.Agent.Mac.Services.FallbackPrinting;
using FennoNo.RogerClient.Agent.Shared.Localization;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RogerClient.Agent.Mac.ViewModels
{
    /// <summary>
    /// Base class of view model which implements Mac specific notification interfaces for properties changes
    /// </summary>
    public abstract class NotifyPropertyModel : NSObject, INotifyPropertyChanged, INotifyPropertyChanging
    {
        /// <summary>
        /// Occurs when property is changing.
        /// </summary>
        public event PropertyChangingEventHandler PropertyChanging;

        /// <summary>
        /// Occurs when property was changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invokes when property changed
        /// </summary>
        /// <param name="propertyName">The name of changed property</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Nothing is raised when there are no subscribers or while notifications are
            // suspended. When called from a setter, CallerMemberName fills in that property's name.
            if (_suspendedNotifications == 0)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Invokes when property changing
        /// </summary>
        /// <param name="propertyName">The name of changing property</param>
        protected void OnPropertyChanging([CallerMemberName] string propertyName = null)
        {
            // This is raised before the backing field changes, so handlers still read the old
            // value.
            if (_suspendedNotifications == 0)
                PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }

        private int _suspendedNotifications;

        /// <summary>
        /// Property notifications stop until the returned handle is disposed; handles nest.
        /// </summary>
        public IDisposable SuspendNotifications()
        {
            Interlocked.Increment(ref _suspendedNotifications);
            return new NotificationsResumer(this);
        }

        private sealed class NotificationsResumer(NotifyPropertyModel model) : IDisposable
        {
            private int _disposed;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                    Interlocked.Decrement(ref model._suspendedNotifications);
            }
        }

        /// <summary>
        /// Invokes when all property of class changed
        /// </summary>
        protected void OnAllPropertyChanged()
        {
            // A null property name tells listeners that every property may have changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
        /// <summary>
        /// Invokes when all property of class changing
        /// </summary>
        protected void OnAllPropertyChanging()
        {
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(null));
        }
    }
}
