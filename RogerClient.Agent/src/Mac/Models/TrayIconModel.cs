/*
 * Holds six boolean flags for the tray icon (QR authentication, visibility of the QR, credential,
 * Microsoft and Google login options, and an unset-tenant notice) and exposes them for binding
 * through INotifyPropertyChanged. Each setter compares the old and new values and raises
 * PropertyChanged with that property's name only when the value really changes. Bound views
 * therefore refresh once per real change, and assigning an unchanged value is silent. The flags
 * are independent: setting one never alters another.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RogerClient.Agent.Mac.Models;

public class TrayIconModel : INotifyPropertyChanged
{
    private bool _allowQrAuthentication;
    private bool isLoginQrVisible;
    private bool _isLoginCredentialsVisible;
    private bool _isLoginMicrosoftVisible;
    private bool _isLoginGoogleVisible;
    private bool _isTenantUnsetVisible;

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// The null-conditional invoke skips raising the event when no handler has subscribed yet.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public bool AllowQrAuthentication
    {
        get { return _allowQrAuthentication; }
        set
        {
            // The guard stops repeated notifications when the same value is assigned again; for
            // example, setting true twice raises the event once.
            if (!Equals(_allowQrAuthentication, value))
            {
                _allowQrAuthentication = value;
                // nameof keeps the notified name in step with the property if the property is
                // renamed.
                OnPropertyChanged(nameof(AllowQrAuthentication));
            }
        }
    }

    public bool IsLoginQrVisible
    {
        get { return isLoginQrVisible; }
        set
        {
            if (!Equals(isLoginQrVisible, value))
            {
                isLoginQrVisible = value;
                OnPropertyChanged(nameof(IsLoginQrVisible));
            }
        }
    }

    public bool IsLoginCredentialsVisible
    {
        get { return _isLoginCredentialsVisible; }
        set
        {
            if (!Equals(_isLoginCredentialsVisible, value))
            {
                _isLoginCredentialsVisible = value;
                OnPropertyChanged(nameof(IsLoginCredentialsVisible));
            }
        }
    }

    public bool IsLoginMicrosoftVisible
    {
        get { return _isLoginMicrosoftVisible; }
        set
        {
            if (!Equals(_isLoginMicrosoftVisible, value))
            {
                _isLoginMicrosoftVisible = value;
                OnPropertyChanged(nameof(IsLoginMicrosoftVisible));
            }
        }
    }

    public bool IsLoginGoogleVisible
    {
        get { return _isLoginGoogleVisible; }
        set
        {
            if (!Equals(_isLoginGoogleVisible, value))
            {
                _isLoginGoogleVisible = value;
                OnPropertyChanged(nameof(IsLoginGoogleVisible));
            }
        }
    }

    public bool IsTenantUnsetVisible
    {
        get { return _isTenantUnsetVisible; }
        set
        {
            if (!Equals(_isTenantUnsetVisible, value))
            {
                _isTenantUnsetVisible = value;
                // The event is raised after the field is updated, so handlers that read the
                // property see the new value.
                OnPropertyChanged(nameof(IsTenantUnsetVisible));
            }
        }
    }
}
