/*
 * Runs the two-factor authentication popover: the user picks a verification provider from a combo
 * box and types a numeric code. Typed text is filtered to digits, stored in the model's
 * VerificationCode, and drives IsSubmitButtonEnabled. Submitting calls Model.Submit on the thread
 * pool. When the model's IsWaitingForCode changes, the submit button is disabled and focus moves
 * to the code field. Closing the window unhooks its close handler and raises
 * OnWindowControllerClosed.
 */
using Foundation;
using AppKit;
using RogerClient.Agent.Control;
using System.Linq;
using RogerClient.Agent.Mac.ViewModels;
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using RogerClient.Agent.Mac.Control;

namespace RogerClient.Agent.Mac
{
	[Register("TwoFactorAuthenticationWindow")]
	public class TwoFactorAuthenticationWindow : NSPopoverWindowController<TwoFactorAuthenticationViewModel>
	{
		/// <summary>
		/// Built once in the constructor from the Providers list as it is at that moment.
		/// </summary>
		readonly CustomComboBoxDataSource _verificationTypeDataSource;

		[Export(nameof(StatusMessage))]
		public string StatusMessage => Model.Model.StatusMessage;

		[Export(nameof(IsInProgress))]
		public bool IsInProgress => Model.Model.IsInProgress;

		[Export(nameof(IsWaitingForCode))]
		public bool IsWaitingForCode => Model.Model.IsWaitingForCode;

		/// <summary>
		/// Starts true. It is set from whether the filtered code field is non-empty, and cleared
		/// whenever IsWaitingForCode changes.
		/// </summary>
		[Export(nameof(IsSubmitButtonEnabled))]
		public bool IsSubmitButtonEnabled { get; private set; } = true;

		public TwoFactorAuthenticationWindow(string windowNibName, TwoFactorAuthenticationViewModel twoFactorAuthenticationViewModel) : base(windowNibName)
		{
			Model = twoFactorAuthenticationViewModel;
			_verificationTypeDataSource = new CustomComboBoxDataSource(Model.Model.Providers);
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
			
			// Both the model and the view model feed the base relay, since the exported properties
			// read from the model.
			Model.Model.PropertyChanged += Model_PropertyChanged;
			Model.Model.PropertyChanging += Model_PropertyChanging;

			Model.PropertyChanged += Model_PropertyChanged;
			Model.PropertyChanging += Model_PropertyChanging;

			VerificationCodeTextBox.Changed += VerificationCodeTextBox_Changed;
			VerificationTypeCmb.SelectionChanged += VerificationTypeCmb_SelectionChanged;
			// The combo box is read-only and filled from the data source, so a selected index maps
			// straight onto Providers.
			VerificationTypeCmb.UsesDataSource = true;
			VerificationTypeCmb.DataSource = _verificationTypeDataSource;
			VerificationTypeCmb.Editable = false;
			// Preselects the first provider only when there is one; an empty list leaves nothing
			// selected.
			if (Model.Model.Providers.Count > 0)
				VerificationTypeCmb.SelectItem(0);
		}

		private void VerificationCodeTextBox_Changed(object sender, EventArgs e)
		{
			// Keeps only digits, for example "12a 3" becomes "123". The field is rewritten only
			// when filtering removed something, so plain digit typing leaves it untouched.
			var text = new string(VerificationCodeTextBox.StringValue.Where(char.IsDigit).ToArray());
			if (VerificationCodeTextBox.StringValue != text)
				VerificationCodeTextBox.StringValue = text;
			Model.Model.VerificationCode = VerificationCodeTextBox.StringValue;

			// Surrounds the change with Will/Did so the bound submit button updates; input with no
			// digits gives "" and disables it.
			WillChangeValue(nameof(IsSubmitButtonEnabled));
			if (!string.IsNullOrEmpty(VerificationCodeTextBox.StringValue))
				IsSubmitButtonEnabled = true;
			else
				IsSubmitButtonEnabled = false;

			DidChangeValue(nameof(IsSubmitButtonEnabled));

		}

		[Action("EnterCodeTextBox_Action:")]
		void EnterCodeTextBox_Action(NSTextField sender)
		{
			SubmitAction();
		}

		void SubmitAction()
		{
			// Submit runs off the UI thread and is not awaited, so the handler returns at once.
			Task.Run(() => Model.Submit());
		}

		private void VerificationTypeCmb_SelectionChanged(object sender, EventArgs e)
		{
			// Guards the -1 index of an empty selection and an empty list; the native nint index
			// is cast to int for the lookup.
			if (VerificationTypeCmb.SelectedIndex >= 0 && Model.Model.Providers.Count > 0)
				Model.Model.SelectedProvider = Model.Model.Providers[(int)VerificationTypeCmb.SelectedIndex];
		}

		public override void ShowWindow(NSObject sender)
		{
			base.ShowWindow(sender);

			// Added on each show; the handler removes itself on close, so each showing holds one
			// subscription.
			Window.WillClose += Window_WillClose;
		}

		protected override void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.Model_PropertyChanged(sender, e);

			InvokeOnMainThread(() =>
			{
				// Any change to IsWaitingForCode, to true or false, disables submit and focuses
				// the field, so the user must type a code again to re-enable it.
				if (e.PropertyName == nameof(TwoFactorAuthenticationViewModel.Model.IsWaitingForCode))
				{
					WillChangeValue(nameof(IsSubmitButtonEnabled));
					IsSubmitButtonEnabled = false;
					DidChangeValue(nameof(IsSubmitButtonEnabled));

					VerificationCodeTextBox.BecomeFirstResponder();
				}
			});
		}

		private void Window_WillClose(object sender, EventArgs e)
		{
			// Unhooks first so a later close does not call OnWindowControllerClosed twice for one
			// showing.
			Window.WillClose -= Window_WillClose;
			OnWindowControllerClosed();
		}

		[Outlet]
		NSTextField VerificationCodeTextBox { get; set; }

		[Outlet]
		NSComboBox VerificationTypeCmb { get; set; }

		[Action("SubmitClick:")]
		void SubmitClick(NSButton sender)
		{
			SubmitAction();
		}

		/// <summary>
		/// Disposes and nulls each connected outlet, so a repeated call is harmless.
		/// </summary>
		void ReleaseDesignerOutlets()
		{
			if (VerificationCodeTextBox != null)
			{
				VerificationCodeTextBox.Dispose();
				VerificationCodeTextBox = null;
			}

			if (VerificationTypeCmb != null)
			{
				VerificationTypeCmb.Dispose();
				VerificationTypeCmb = null;
			}
		}
	}
}
