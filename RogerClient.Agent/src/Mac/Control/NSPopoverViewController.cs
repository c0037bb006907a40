/*
 * Base for popover view controllers tied to a view model. Model is exported to Objective-C, and
 * its setter wraps the assignment in KVO will- and did-change notices for the "Model" key, so
 * Cocoa bindings on it refresh. Both close methods set IsClosed on the main thread. Only Close
 * also asks the shared MenuBarIcon to remove the popover, so CurrentMenuBarIcon must be set before
 * it runs.
 */
using System;
using AppKit;
using Foundation;
using ObjCRuntime;
using FennoNo.RogerClient.Agent.Shared.ViewModels;

namespace RogerClient.Agent.Mac.Control
{
	public abstract class NSPopoverViewController<T> : NSViewController
		where T : NSObject, IViewModel
	{
        private T _model;

        [Export("Model")]
        public T Model
        {
            get
            {
                return _model;
            }

            protected set
            {
                this.WillChangeValue("Model");
                this._model = value;
                this.DidChangeValue("Model");
            }
        }

        public bool IsClosed { get; private set; }

        /// <summary>
        /// Constructors are private protected, so only derived classes in this assembly can create
        /// one.
        /// </summary>
        private protected NSPopoverViewController()
        {
        }

        private protected NSPopoverViewController(NSCoder coder) : base(coder)
        {
        }

        private protected NSPopoverViewController(string nibNameOrNull, NSBundle nibBundleOrNull) : base(nibNameOrNull, nibBundleOrNull)
        {
        }

        private protected NSPopoverViewController(NSObjectFlag t) : base(t)
        {
        }

        private protected NSPopoverViewController(nint handle) : base(handle)
        {
        }

        public void CloseWithoutUserInteraction()
        {
            NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
            {
                this.IsClosed = true;
            });
        }

        protected virtual void Close()
        {
            NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
            {
                this.IsClosed = true;
                MenuBarIcon.CurrentMenuBarIcon.RemovePopover();
            });
        }
    }
}
