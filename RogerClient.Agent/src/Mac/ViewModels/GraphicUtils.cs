/*
 * Builds filled rounded-rectangle Core Animation layers for AppKit views by converting an AppKit
 * bezier path into the Core Graphics path that CAShapeLayer needs.
 */
using System;
using AppKit;
using CoreAnimation;
using CoreGraphics;

namespace RogerClient.Agent.Mac.ViewModels
{
    static class GraphicUtils
    {
        /// <summary>
        /// Colour channels are taken as 0–255 and alpha as a percentage 0–100; for example (255,
        /// 128, 0, 50) gives sRGB (1.0, about 0.502, 0, 0.5). Corners use a radius of 5 on both
        /// axes.
        /// </summary>
        internal static CAShapeLayer CircleCAShapeLayer(CGRect cgRect, int red, int green, int blue, int alpha)
        {
            var backgroundPath = NSBezierPath.FromRoundedRect(cgRect, 5, 5);
            CGPath backgroundCGPath = ToCGPath(backgroundPath);

            return new CAShapeLayer
            {
                Path = backgroundCGPath,
                FillColor = CGColor.CreateSrgb((nfloat)(red / 255.0), (nfloat)(green / 255.0), (nfloat)(blue / 255.0), (nfloat)(alpha / 100.0))
            };
        }

        private static CGPath ToCGPath(NSBezierPath nsPath)
        {
            var path = new CGPath();

            // Copies each element in order; CurveTo supplies two control points and then the end
            // point, MoveTo and LineTo use only the first point, and ClosePath uses none.
            for (int i = 0; i < nsPath.ElementCount; i++)
            {
                var pathElement = nsPath.ElementAt(i, out var points);
                switch (pathElement)
                {
                    case NSBezierPathElement.MoveTo:
                        path.MoveToPoint(points[0]);
                        break;
                    case NSBezierPathElement.LineTo:
                        path.AddLineToPoint(points[0]);
                        break;
                    case NSBezierPathElement.CurveTo:
                        path.AddCurveToPoint(points[0], points[1], points[2]);
                        break;
                    case NSBezierPathElement.ClosePath:
                        path.CloseSubpath();
                        break;
                }
            }
            return path;
        }
    }
}
