using AppKit;
using Foundation;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using FennoNo.RogerClient.Agent.Shared.ViewModels;

namespace RogerClient.Agent.Mac.Control;

// NSPopoverWindowController is a subclass of NSWindowController which additionally allows binding to the Model
// The MVC approach would suggest that this class might be called the "controller", and NSViewController or NSWindowController subclasses would represent the "view"
public abstract class NSPopoverWindowController<T> : NSWindowController
    where T: NSObject, IViewModel
{
    private T _model;

    [Export("Model")]
    public T Model
    {
        get { return _model; }
        protected set
        {
            WillChangeValue("Model");
            _model = value;
            DidChangeValue("Model");
        }
    }
    
    public bool IsClosed { get; set; }

    public event EventHandler WindowControllerClosed;

    public void CloseWithoutUserInteraction()
    {
        NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
        {
            IsClosed = true;
        });
    }

    protected virtual void Model_PropertyChanging(object sender, System.ComponentModel.PropertyChangingEventArgs e)
    {
        InvokeOnMainThread(() =>
        {
            if (e.PropertyName == null)
            {
                // Invalidate all properties because since the name is null, we have no way of knowing which ones have changed
                foreach (PropertyInfo info in GetType().GetProperties())
                {
                    WillChangeValue(info.Name);
                }
            }
            else
            {
                WillChangeValue(e.PropertyName);
            }
        });
    }

    protected virtual void Model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        InvokeOnMainThread(() =>
        {
            if (e.PropertyName == null)
            {
                // Invalidate all properties because since the name is null, we have no way of knowing which ones have changed
                foreach (PropertyInfo info in GetType().GetProperties())
                {
                    DidChangeValue(info.Name);
                }
            }
            else
            {
                DidChangeValue(e.PropertyName);
            }
        });
    }

    // We don't do a Xamarin.Mac if (IsDirectBinding) { this.Model_PropertyChanged() }, so
    // we don't strictly need this constructor, but it will help show intent regarding what
    // this class is, and also with respect to direct bindings
    protected NSPopoverWindowController()
        : base()
    {
    }

    protected NSPopoverWindowController(string controllerName)
        : base(controllerName)
    {
    }

    protected NSPopoverWindowController(NSCoder coder)
        : base(coder)
    {
    }

    protected NSPopoverWindowController(string nibNameOrNull, NSBundle nibBundleOrNull)
        : base(nibNameOrNull, nibBundleOrNull)
    {
    }

    protected NSPopoverWindowController(NSObjectFlag t)
        : base(t)
    {
    }

    protected NSPopoverWindowController(IntPtr handle)
        : base(handle)
    {
    }

    protected void OnWindowControllerClosed()
    {
        WindowControllerClosed?.Invoke(this, EventArgs.Empty);
    }
}
