/*
 * Observable state for a two-factor prompt whose getters never return null: text properties fall
 * back to an empty string and Providers to a new empty list. Setters skip equal values, except
 * SelectedProvider, and notify through the base class's OnPropertyChanging and OnPropertyChanged.
 */
using System.Collections.Generic;
using Foundation;
using RogerClient.Agent.Mac.ViewModels;

namespace RogerClient.Agent.Mac.Models
{
	[Register("TwoFactorAuthenticationModel")]
	public class TwoFactorAuthenticationModel : NotifyPropertyModel
	{
		private string _statusMessage;

		[Export("StatusMessage")]
		public string StatusMessage
		{
			get { return _statusMessage ?? string.Empty; }
			set
			{
				// The check compares the stored field, not the getter: going from null to ""
				// notifies, although the getter reads "" both before and after.
				if (Equals(_statusMessage, value))
				{
					return;
				}

				this.OnPropertyChanging(nameof(StatusMessage));
				_statusMessage = value;
				this.OnPropertyChanged(nameof(StatusMessage));
			}
		}

		private string _verificationCode;

		[Export("VerificationCode")]
		public string VerificationCode
        {
			get { return _verificationCode ?? string.Empty; }
			set
            {
				if (Equals(_verificationCode, value))
                {
					return;
                }

				this.OnPropertyChanging(nameof(VerificationCode));
				_verificationCode = value;
				this.OnPropertyChanged(nameof(VerificationCode));
			}
        }

		private bool _isInProgress;

		[Export("IsInProgress")]
		public bool IsInProgress
        {
			get { return _isInProgress; }
			set
            {
				if (Equals(_isInProgress, value))
                {
					return;
                }

				this.OnPropertyChanging(nameof(IsInProgress));
				_isInProgress = value;
				this.OnPropertyChanged(nameof(IsInProgress));
			}
        }

		private bool _isWaitingForCode;

		[Export("IsWaitingForCode")]
		public bool IsWaitingForCode
        {
			get { return _isWaitingForCode; }
			set
            {
				if (Equals(_isWaitingForCode, value))
                {
					return;
                }

				this.OnPropertyChanging(nameof(IsWaitingForCode));
				_isWaitingForCode = value;
				this.OnPropertyChanged(nameof(IsWaitingForCode));
			}
        }

		private List<string> _providers;

		/// <summary>
		/// Not exported to Objective-C. While unset, each read returns a fresh empty list, so items
		/// added to it are not kept; assign a whole list instead.
		/// </summary>
		public List<string> Providers
        {
			get { return _providers ?? new List<string>(); }
			set
            {
				if (Equals(_providers, value))
                {
					return;
                }

				this.OnPropertyChanging(nameof(Providers));
				_providers = value;
				this.OnPropertyChanged(nameof(Providers));
			}
        }

		private string _selectedProvider;

		[Export("SelectedProvider")]
		public string SelectedProvider
        {
			get { return _selectedProvider ?? string.Empty; }
			// There is no equality check here, so assigning the current provider again still
			// raises both notices.
			set
            {
				this.OnPropertyChanging(nameof(SelectedProvider));
				_selectedProvider = value;
				this.OnPropertyChanged(nameof(SelectedProvider));
			}
        }
    }
}
