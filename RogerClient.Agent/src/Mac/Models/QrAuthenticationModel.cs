/*
 * Holds the observable state of the QR sign-in view: display texts, progress and step flags, the
 * QR image, the verification URI and the user code. Each property is exported with its own name as
 * key. Its setter returns without notifying when the new value equals the stored one. Otherwise it
 * stores the value between a will-change and a did-change notice, so key-value observers and Cocoa
 * bindings see exactly one change per real update.
 */
using AppKit;
using Foundation;
using RogerClient.Agent.Mac.ViewModels;

namespace RogerClient.Agent.Mac.Models
{
    /// <summary>
    /// Registers the class with the Objective-C runtime under this name, which bindings and nib
    /// files use to find it.
    /// </summary>
    [Register("QrAuthenticationModel")]
    public class QrAuthenticationModel : NotifyPropertyModel
    {
        private string _windowOpenRemainingText;
        
        [Export("WindowOpenRemainingText")]
        public string WindowOpenRemainingText
        {
            get { return _windowOpenRemainingText; }
            set
            {
                // The static object.Equals compares strings by value and treats two nulls as
                // equal, so setting "Ready" twice raises one notice, while going from "Ready" to
                // null raises one more.
                if (Equals(_windowOpenRemainingText, value))
                {
                    return;
                    
                }

                // Will and did notices must stay paired and use the exported key exactly, or
                // observers of WindowOpenRemainingText miss the change.
                this.WillChangeValue("WindowOpenRemainingText");
                _windowOpenRemainingText = value;
                this.DidChangeValue("WindowOpenRemainingText");
            }
        }
        
        private string _welcomeText;
        
        [Export("WelcomeText")]
        public string WelcomeText
        {
            get { return _welcomeText; }
            set
            {
                if (Equals(_welcomeText, value))
                {
                    return;
                }

                this.WillChangeValue("WelcomeText");
                _welcomeText = value;
                this.DidChangeValue("WelcomeText");
            }
        }

        private string _mainDescriptionText;

        [Export("MainDescriptionText")]
        public string MainDescriptionText
        {
            get { return _mainDescriptionText; }
            set
            {
                if (Equals(_mainDescriptionText, value))
                {
                    return;
                }

                this.WillChangeValue("MainDescriptionText");
                _mainDescriptionText = value;
                this.DidChangeValue("MainDescriptionText");
            }
        }

        private string _additionalDescriptionText;

        [Export("AdditionalDescriptionText")]
        public string AdditionalDescriptionText
        {
            get { return _additionalDescriptionText; }
            set
            {
                if (Equals(_additionalDescriptionText, value))
                {
                    return;
                }

                this.WillChangeValue("AdditionalDescriptionText");
                _additionalDescriptionText = value;
                this.DidChangeValue("AdditionalDescriptionText");
            }
        }

        private string _statusMessage;

        [Export("StatusMessage")]
        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                if (Equals(_statusMessage, value))
                {
                    return;
                }

                this.WillChangeValue("StatusMessage");
                _statusMessage = value;
                this.DidChangeValue("StatusMessage");
            }
        }

        private bool _isInProgress;

        [Export("IsInProgress")]
        public bool IsInProgress
        {
            get { return _isInProgress; }
            set
            {
                // Bools are boxed and compared by value, so only a real flip between false and
                // true notifies.
                if (Equals(_isInProgress, value))
                {
                    return;
                }

                this.WillChangeValue("IsInProgress");
                _isInProgress = value;
                this.DidChangeValue("IsInProgress");
            }
        }

        private bool _isUserLoggedIn;

        [Export("IsUserLoggedIn")]
        public bool IsUserLoggedIn
        {
            get { return _isUserLoggedIn; }
            set
            {
                if (Equals(_isUserLoggedIn, value))
                {
                    return;
                }

                this.WillChangeValue("IsUserLoggedIn");
                _isUserLoggedIn = value;
                this.DidChangeValue("IsUserLoggedIn");
            }
        }

        private bool _isTenantAuthorizationStep;

        /// <summary>
        /// IsTenantAuthorizationStep and IsUserAuthorizationStep are independent flags; nothing in
        /// the model prevents both from being true at once.
        /// </summary>
        [Export("IsTenantAuthorizationStep")]
        public bool IsTenantAuthorizationStep
        {
            get { return _isTenantAuthorizationStep; }
            set
            {
                if (Equals(_isTenantAuthorizationStep, value))
                {
                    return;
                }

                this.WillChangeValue("IsTenantAuthorizationStep");
                _isTenantAuthorizationStep = value;
                this.DidChangeValue("IsTenantAuthorizationStep");
            }
        }

        private bool _isUserAuthorizationStep;

        [Export("IsUserAuthorizationStep")]
        public bool IsUserAuthorizationStep
        {
            get { return _isUserAuthorizationStep; }
            set
            {
                if (Equals(_isUserAuthorizationStep, value))
                {
                    return;
                }

                this.WillChangeValue("IsUserAuthorizationStep");
                _isUserAuthorizationStep = value;
                this.DidChangeValue("IsUserAuthorizationStep");
            }
        }

        private NSImage _qrCode;

        [Export("QrCode")]
        public NSImage QrCode
        {
            get { return _qrCode; }
            set
            {
                // Assigning the same NSImage instance again is treated as equal and raises no
                // notice.
                if (Equals(_qrCode, value))
                {
                    return;
                }

                this.WillChangeValue("QrCode");
                _qrCode = value;
                this.DidChangeValue("QrCode");
            }
        }

        private string _verificationUri;

        [Export("VerificationUri")]
        public string VerificationUri
        {
            get { return _verificationUri; }
            set
            {
                if (Equals(_verificationUri, value))
                {
                    return;
                }

                // Unlike the other setters here, this one notifies through the base class's
                // OnPropertyChanging and OnPropertyChanged, not WillChangeValue and DidChangeValue
                // directly.
                this.OnPropertyChanging(nameof(VerificationUri));
                _verificationUri = value;
                this.OnPropertyChanged(nameof(VerificationUri));
            }
        }
        
        /// <summary>
        /// Starts as an empty string, so bindings read "" before a code arrives; assigning null
        /// later does notify, because "" and null are not equal.
        /// </summary>
        private string _userCode = string.Empty;

        [Export("UserCode")]
        public string UserCode
        {
            get { return _userCode; }
            set
            {
                if (Equals(_userCode, value))
                {
                    return;
                }

                this.WillChangeValue("UserCode");
                _userCode = value;
                this.DidChangeValue("UserCode");
            }
        }
    }
}
