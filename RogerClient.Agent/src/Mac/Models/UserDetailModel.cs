/*
 * Holds what the user info view shows: names in full and truncated form, tenant, version,
 * connection status with its icon color and tooltip, a progress flag, and flags for each sign-in
 * method and optional command. Every setter notifies without checking equality, so even an
 * unchanged value raises a changing and a changed notice. The model derives nothing: truncated
 * names, status text and sign-in flags are not computed from one another, so whoever fills it must
 * set related values together.
 */
using RogerClient.Agent.Mac.ViewModels;

namespace RogerClient.Agent.Mac.Models
{
	/// <summary>
	/// No member here is marked Export, unlike the QR and two-factor models.
	/// </summary>
	public class UserDetailModel : NotifyPropertyModel
    {
        private string userFullName;

        public string UserFullName
        {
            get
            {
                return this.userFullName;
            }

            set
            {
                // OnPropertyChanging runs before the field changes and OnPropertyChanged after, so
                // a changing handler that reads UserFullName sees the old value and a changed
                // handler sees the new one. nameof(this.UserFullName) yields just "UserFullName".
                this.OnPropertyChanging(nameof(this.UserFullName));
                this.userFullName = value;
                this.OnPropertyChanged(nameof(this.UserFullName));
            }
        }

        private string userNameTruncated;

        /// <summary>
        /// Kept apart from UserName: setting UserName does not refresh this value, so both must be
        /// assigned.
        /// </summary>
        public string UserNameTruncated
        {
            get
            {
                return this.userNameTruncated;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.UserNameTruncated));
                this.userNameTruncated = value;
                this.OnPropertyChanged(nameof(this.UserNameTruncated));
            }
        }

        private string userName;

        public string UserName
        {
            get
            {
                return this.userName;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.UserName));
                this.userName = value;
                this.OnPropertyChanged(nameof(this.UserName));
            }
        }

        private string tenantName;

        public string TenantName
        {
            get
            {
                return this.tenantName;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.TenantName));
                this.tenantName = value;
                this.OnPropertyChanged(nameof(this.TenantName));
            }
        }

        private string tenantNameTruncated;

        /// <summary>
        /// Like the user name pair, TenantName and TenantNameTruncated are set independently.
        /// </summary>
        public string TenantNameTruncated
        {
            get
            {
                return this.tenantNameTruncated;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.TenantNameTruncated));
                this.tenantNameTruncated = value;
                this.OnPropertyChanged(nameof(this.TenantNameTruncated));
            }
        }

        private string version;

        /// <summary>
        /// A plain string; nothing here parses or formats it.
        /// </summary>
        public string Version
        {
            get
            {
                return this.version;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.Version));
                this.version = value;
                this.OnPropertyChanged(nameof(this.Version));
            }
        }

        private string statusIconHexColor;

        /// <summary>
        /// Any string is accepted as is; nothing here checks that it is a hex color such as
        /// "#FF0AC8".
        /// </summary>
        public string StatusIconHexColor
        {
            get
            {
                return this.statusIconHexColor;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.StatusIconHexColor));
                this.statusIconHexColor = value;
                this.OnPropertyChanged(nameof(this.StatusIconHexColor));
            }
        }

        private string statusIconTooltip;

        public string StatusIconTooltip
        {
            get
            {
                return this.statusIconTooltip;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.StatusIconTooltip));
                this.statusIconTooltip = value;
                this.OnPropertyChanged(nameof(this.StatusIconTooltip));
            }
        }

        private string statusInfo;

        public string StatusInfo
        {
            get
            {
                return this.statusInfo;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.StatusInfo));
                this.statusInfo = value;
                this.OnPropertyChanged(nameof(this.StatusInfo));
            }
        }

        private bool isInProgress;

        public bool IsInProgress
        {
            get
            {
                return this.isInProgress;
            }

            // Setting IsInProgress to true twice raises two changing and changed pairs, because
            // nothing compares against the stored value.
            set
            {
                this.OnPropertyChanging(nameof(this.IsInProgress));
                this.isInProgress = value;
                this.OnPropertyChanged(nameof(this.IsInProgress));
            }
        }

        private bool allowQrAuthentication;

        /// <summary>
        /// AllowQrAuthentication and CanLoginViaQr are separate flags that the model does not
        /// combine, so a view that needs both must check both.
        /// </summary>
        public bool AllowQrAuthentication
        {
            get
            {
                return this.allowQrAuthentication;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.AllowQrAuthentication));
                this.allowQrAuthentication = value;
                this.OnPropertyChanged(nameof(this.AllowQrAuthentication));
            }
        }

        private bool canLoginViaQr;

        public bool CanLoginViaQr
        {
            get
            {
                return this.canLoginViaQr;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.CanLoginViaQr));
                this.canLoginViaQr = value;
                this.OnPropertyChanged(nameof(this.CanLoginViaQr));
            }
        }

        private bool canLoginViaCredentials;

        /// <summary>
        /// The CanLoginVia flags are independent; any number of them, including none, can be true
        /// at once.
        /// </summary>
        public bool CanLoginViaCredentials
        {
            get
            {
                return this.canLoginViaCredentials;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.CanLoginViaCredentials));
                this.canLoginViaCredentials = value;
                this.OnPropertyChanged(nameof(this.CanLoginViaCredentials));
            }
        }
        
        private bool canLoginViaMicrosoft;

        public bool CanLoginViaMicrosoft
        {
            get
            {
                return this.canLoginViaMicrosoft;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.CanLoginViaMicrosoft));
                this.canLoginViaMicrosoft = value;
                this.OnPropertyChanged(nameof(this.CanLoginViaMicrosoft));
            }
        }

        private bool canLoginViaGoogle;

        public bool CanLoginViaGoogle
        {
            get
            {
                return this.canLoginViaGoogle;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.CanLoginViaGoogle));
                this.canLoginViaGoogle = value;
                this.OnPropertyChanged(nameof(this.CanLoginViaGoogle));
            }
        }

        private bool isConnectedToService;

        /// <summary>
        /// IsConnectedToService is not tied to StatusInfo, StatusIconHexColor or StatusIconTooltip,
        /// so updating the connection state means setting each of them.
        /// </summary>
        public bool IsConnectedToService
        {
            get
            {
                return this.isConnectedToService;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.IsConnectedToService));
                this.isConnectedToService = value;
                this.OnPropertyChanged(nameof(this.IsConnectedToService));
            }
        }

        private bool isBessieVisible;

        public bool IsBessieVisible
        {
            get
            {
                return this.isBessieVisible;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.IsBessieVisible));
                this.isBessieVisible = value;
                this.OnPropertyChanged(nameof(this.IsBessieVisible));
            }
        }

        private bool allowUnlinkTenant;

        /// <summary>
        /// Stored as given; the model applies no tenant check of its own, such as the one
        /// CommandsVisibilityHelper.IsTenantUnlinkVisible makes.
        /// </summary>
        public bool AllowUnlinkTenant
        {
            get
            {
                return this.allowUnlinkTenant;
            }

            set
            {
                this.OnPropertyChanging(nameof(this.AllowUnlinkTenant));
                this.allowUnlinkTenant = value;
                this.OnPropertyChanged(nameof(this.AllowUnlinkTenant));
            }
        }                                                             
    }
}
