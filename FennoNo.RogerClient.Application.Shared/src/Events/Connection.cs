/*
 * Ties a message hub subscription to this object's lifetime: disposing it unsubscribes the stored
 * subscription id from the hub.
 */
using Easy.MessageHub;
using System;

namespace FennoNo.RogerClient.Application.Shared.Events
{
    public class Connection : IConnection, IDisposable
    {
        private readonly IMessageHub _messageHub;
        private readonly Guid _subscriptionId;
        /// <summary>
        /// Set after the first unsubscribe, so later Dispose calls do nothing and the hub is asked
        /// to unsubscribe only once.
        /// </summary>
        private bool disposedValue;
        public Connection(IMessageHub messageHub, Guid subscriptionId)
        {
            _messageHub = messageHub;
            _subscriptionId = subscriptionId;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                _messageHub.Unsubscribe(_subscriptionId);
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
