/*
 * Text field that acts like a link. It draws its text underlined, shows a pointing-hand cursor
 * while the mouse is over it, and opens Href through the shared workspace on click. All of this is
 * set up in AwakeFromNib, so only instances loaded from a nib get the underline and the tracking
 * area.
 */
using System.ComponentModel;

using AppKit;

using CoreGraphics;

using Foundation;

using ObjCRuntime;

namespace RogerClient.Agent.Control
{
    [Register("HyperLinkTextField")]
    [DesignTimeVisible(true)]
    public class HyperLinkTextField : NSTextField
    {
        private NSCursor cursor;

        [Export("Href")]
        public string Href { get; set; }

        #region Constructors

        public HyperLinkTextField(NSCoder coder) : base(coder)
        {
            // Every constructor sets Href to empty, so it is never null before being assigned.
            Href = string.Empty;
        }

        protected HyperLinkTextField(NSObjectFlag t) : base(t)
        {
            Href = string.Empty;
        }

        protected internal HyperLinkTextField(NativeHandle handle) : base(handle)
        {
            Href = string.Empty;
        }

        public HyperLinkTextField(CGRect frameRect) : base(frameRect)
        {
            Href = string.Empty;
        }

        #endregion

        #region Custom Members

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            // Underlines the text present at load time by replacing it with an attributed copy.
            AttributedStringValue = new NSAttributedString(StringValue, new NSStringAttributes { UnderlineStyle = (int)NSUnderlineStyle.Single });
            // The tracking area covers the bounds at load time; ActiveAlways delivers enter and
            // exit events even when the app is not active.
            var area = new NSTrackingArea(Bounds, (NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveAlways), this, null);
            AddTrackingArea(area);
            cursor = NSCursor.CurrentSystemCursor;
        }

        public override void MouseEntered(NSEvent theEvent)
        {
            base.MouseEntered(theEvent);
            // Pushes the hand cursor onto the cursor stack; MouseExited pops it, so enter and exit
            // must come in pairs.
            cursor = NSCursor.PointingHandCursor;
            cursor.Push();
        }

        public override void MouseExited(NSEvent theEvent)
        {
            base.MouseExited(theEvent);
            cursor.Pop();
        }

        public override void MouseDown(NSEvent theEvent)
        {
            // The click is not passed to base, so the text field does not treat it as a normal
            // click.
            NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(Href));
        }

        #endregion
    }
}
