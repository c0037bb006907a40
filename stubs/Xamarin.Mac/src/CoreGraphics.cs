// Stand-in for Xamarin.Mac (the macOS UI host, which cannot run here): CoreGraphics geometry, paths and colours, as plain values.
using System.Runtime.InteropServices;

namespace CoreGraphics;

public struct CGPoint
{
    public static readonly CGPoint Empty;

    public CGPoint(NFloat x, NFloat y)
    {
        X = x;
        Y = y;
    }

    public NFloat X { get; set; }
    public NFloat Y { get; set; }

    public override string ToString() => $"{{{X}, {Y}}}";
}

public struct CGSize
{
    public static readonly CGSize Empty;

    public CGSize(NFloat width, NFloat height)
    {
        Width = width;
        Height = height;
    }

    public NFloat Width { get; set; }
    public NFloat Height { get; set; }

    public override string ToString() => $"{{{Width}, {Height}}}";
}

public struct CGRect
{
    public static readonly CGRect Empty;

    public CGRect(NFloat x, NFloat y, NFloat width, NFloat height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public CGRect(CGPoint location, CGSize size)
        : this(location.X, location.Y, size.Width, size.Height) { }

    public NFloat X { get; set; }
    public NFloat Y { get; set; }
    public NFloat Width { get; set; }
    public NFloat Height { get; set; }

    public CGPoint Location
    {
        get => new(X, Y);
        set => (X, Y) = (value.X, value.Y);
    }

    public CGSize Size
    {
        get => new(Width, Height);
        set => (Width, Height) = (value.Width, value.Height);
    }

    public override string ToString() => $"{{{Location}, {Size}}}";
}

/// <summary>A path kept as its list of elements (nothing renders it).</summary>
public class CGPath
{
    private readonly List<(string Kind, CGPoint[] Points)> _elements = new();

    public bool IsEmpty => _elements.Count == 0;

    public void MoveToPoint(CGPoint point) => _elements.Add(("move", new[] { point }));
    public void AddLineToPoint(CGPoint point) => _elements.Add(("line", new[] { point }));
    public void AddCurveToPoint(CGPoint cp1, CGPoint cp2, CGPoint point) => _elements.Add(("curve", new[] { cp1, cp2, point }));
    public void CloseSubpath() => _elements.Add(("close", Array.Empty<CGPoint>()));
}

public class CGColor
{
    /// <summary>
    /// The array passed in is kept as is and Components returns that same array, so writing into it
    /// changes this colour; Xamarin's Components copies the native colour's components into a new
    /// array on each call.
    /// </summary>
    private CGColor(NFloat[] components) => Components = components;

    /// <summary>Red, green, blue and alpha, each 0..1.</summary>
    public NFloat[] Components { get; }
    public NFloat Alpha => Components[^1];

    public static CGColor CreateSrgb(NFloat red, NFloat green, NFloat blue, NFloat alpha) => new(new[] { red, green, blue, alpha });
}
