/*
 * Observable state for a credentials sign-in screen: tenancy, username, password, header and
 * status texts, plus flags for progress, the current step and whether the tenancy is fixed or
 * editable. Every setter raises a changing notification, stores the value, then raises a changed
 * notification. There is no equality check, so assigning the same value still notifies listeners.
 * The Register attribute exposes the class to the Objective-C runtime under its own name.
 */
using Foundation;
using RogerClient.Agent.Mac.ViewModels;
using System.Security;

namespace RogerClient.Agent.Mac.Models
{
    [Register("CredentialsAuthenticationModel")]
    public class CredentialsAuthenticationModel : NotifyPropertyModel
    {
        private bool isInProgress;
        /// <summary>
        /// IsAccountTypeStep and IsLoginStep are separate flags. Nothing here keeps them mutually
        /// exclusive, so switching steps means setting each one.
        /// </summary>
        private bool isAccountTypeStep;
        private bool isLoginStep;
        /// <summary>
        /// IsTenantPredefined and CanEditTenantName are independent, and setting one does not
        /// change the other.
        /// </summary>
        private bool isTenantPredefined;
        private string tenantName;
        private string username;
        /// <summary>
        /// Holds the SecureString reference as given; this model neither copies nor disposes it.
        /// </summary>
        private SecureString password;
        private string headerText;
        private string statusMessage;
        private bool canEditTenantName;

        public bool IsInProgress
        {
            get => isInProgress;
            set
            {
                // Changing is raised before the store so that listeners can still read the old
                // value.
                OnPropertyChanging(nameof(IsInProgress));
                isInProgress = value;
                OnPropertyChanged(nameof(IsInProgress));
            }
        }

        public bool IsAccountTypeStep
        {
            get => isAccountTypeStep;
            set
            {
                OnPropertyChanging(nameof(IsAccountTypeStep));
                isAccountTypeStep = value;
                OnPropertyChanged(nameof(IsAccountTypeStep));
            }
        }

        public bool IsLoginStep
        {
            get => isLoginStep;
            set
            {
                OnPropertyChanging(nameof(IsLoginStep));
                isLoginStep = value;
                OnPropertyChanged(nameof(IsLoginStep));
            }
        }

        public bool IsTenantPredefined
        {
            get => isTenantPredefined;
            set
            {
                OnPropertyChanging(nameof(IsTenantPredefined));
                isTenantPredefined = value;
                OnPropertyChanged(nameof(IsTenantPredefined));
            }
        }

        /// <summary>
        /// TenancyName is backed by the field tenantName, and its notifications carry the name
        /// TenancyName.
        /// </summary>
        public string TenancyName
        {
            get => tenantName;
            set
            {
                OnPropertyChanging(nameof(TenancyName));
                tenantName = value;
                OnPropertyChanged(nameof(TenancyName));
            }
        }

        public string Username
        {
            get => username;
            set
            {
                OnPropertyChanging(nameof(Username));
                username = value;
                OnPropertyChanged(nameof(Username));
            }
        }

        public SecureString Password
        {
            get => password;
            set
            {
                OnPropertyChanging(nameof(Password));
                password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public string HeaderText
        {
            get => headerText;
            set
            {
                OnPropertyChanging(nameof(HeaderText));
                headerText = value;
                OnPropertyChanged(nameof(HeaderText));
            }
        }

        /// <summary>
        /// Null is stored and notified here like any other value, as it is for HeaderText.
        /// </summary>
        public string StatusMessage
        {
            get => statusMessage;
            set
            {
                OnPropertyChanging(nameof(StatusMessage));
                statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        public bool CanEditTenantName
        {
            get => canEditTenantName;
            set
            {
                OnPropertyChanging(nameof(CanEditTenantName));
                canEditTenantName = value;
                OnPropertyChanged(nameof(CanEditTenantName));
            }
        }
    }
}
