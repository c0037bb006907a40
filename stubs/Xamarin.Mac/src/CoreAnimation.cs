// Stand-in for Xamarin.Mac (the macOS UI host, which cannot run here): CoreAnimation layers (never drawn) and a CoreImage placeholder.
using CoreGraphics;
using Foundation;

namespace CoreAnimation
{
    public class CALayer : NSObject { }

    public class CAShapeLayer : CALayer
    {
        public CGPath Path { get; set; }
        public CGColor FillColor { get; set; }
    }
}

namespace CoreImage
{
    /// <summary>Placeholder: the agent imports the namespace but uses none of its types.</summary>
    public class CIImage : NSObject { }
}
