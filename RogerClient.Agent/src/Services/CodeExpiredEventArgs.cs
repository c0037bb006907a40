/*
 * Event arguments that carry no data beyond the EventArgs base.
 */
using System;

namespace RogerClient.Agent.Services
{
    public class CodeExpiredEventArgs : EventArgs
    {
        public CodeExpiredEventArgs() : base()
        {
        }
    }
}
