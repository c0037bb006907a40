/*
 * Event data carrying a newly fetched user profile; unlike the other event data here, it does not
 * derive from EventArgs.
 */
using FennoNo.RogerClient.Application.Shared.Models;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.DesktopClient
{
    public class UserProfileChangedEventArgs
    {
        public UserProfileChangedEventArgs(UserProfile userProfile)
        {
            UserProfile = userProfile;
        }

        public UserProfile UserProfile { get; }
    }
}
