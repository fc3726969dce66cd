// Stand-in for the macOS CoreGraphics, CoreAnimation and ObjCRuntime bindings: plain geometry, layers that hold
// their properties, and selectors by name. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace CoreGraphics
{
	public struct CGPoint
	{
		public CGPoint(double x, double y) { X = x; Y = y; }
		public double X { get; set; }
		public double Y { get; set; }
		public static readonly CGPoint Empty = new CGPoint();
	}

	public struct CGSize
	{
		public CGSize(double width, double height) { Width = width; Height = height; }
		public double Width { get; set; }
		public double Height { get; set; }
		public static readonly CGSize Empty = new CGSize();
	}

	public struct CGRect
	{
		public CGRect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
		public CGRect(CGPoint location, CGSize size) : this(location.X, location.Y, size.Width, size.Height) { }
		public double X { get; set; }
		public double Y { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public CGSize Size { get => new CGSize(Width, Height); set { Width = value.Width; Height = value.Height; } }
		public CGPoint Location { get => new CGPoint(X, Y); set { X = value.X; Y = value.Y; } }
		public double Left => X;
		public double Top => Y;
		public double Right => X + Width;
		public double Bottom => Y + Height;
		public double GetMinX() => X;
		public double GetMinY() => Y;
		public double GetMaxX() => X + Width;
		public double GetMaxY() => Y + Height;
		public static readonly CGRect Empty = new CGRect();
	}

	public class CGColor
	{
		public CGColor(double red, double green, double blue, double alpha) { Components = new[] { red, green, blue, alpha }; }
		public double[] Components { get; }
		public static CGColor CreateSrgb(double red, double green, double blue, double alpha) => new CGColor(red, green, blue, alpha);
	}

	public class CGPath
	{
		public List<(string Element, CGPoint[] Points)> Elements { get; } = new List<(string, CGPoint[])>();
		public void MoveToPoint(double x, double y) => Elements.Add(("move", new[] { new CGPoint(x, y) }));
		public void AddLineToPoint(double x, double y) => Elements.Add(("line", new[] { new CGPoint(x, y) }));
		public void AddCurveToPoint(double cp1x, double cp1y, double cp2x, double cp2y, double x, double y)
			=> Elements.Add(("curve", new[] { new CGPoint(cp1x, cp1y), new CGPoint(cp2x, cp2y), new CGPoint(x, y) }));
		public void MoveToPoint(CGPoint point) => MoveToPoint(point.X, point.Y);
		public void AddLineToPoint(CGPoint point) => AddLineToPoint(point.X, point.Y);
		public void AddCurveToPoint(CGPoint cp1, CGPoint cp2, CGPoint point) => AddCurveToPoint(cp1.X, cp1.Y, cp2.X, cp2.Y, point.X, point.Y);
		public void CloseSubpath() => Elements.Add(("close", new CGPoint[0]));
	}
}

namespace CoreAnimation
{
	using CoreGraphics;

	public class CALayer : Foundation.NSObject
	{
		public double BorderWidth { get; set; }
		public CGColor BorderColor { get; set; }
		public CGColor BackgroundColor { get; set; }
		public double CornerRadius { get; set; }
		public bool MasksToBounds { get; set; }
		/// <summary>
		/// Frame and Bounds are kept as two unrelated values here, whereas on a CoreAnimation layer
		/// setting the frame also changes its bounds and position.
		/// </summary>
		public CGRect Frame { get; set; }
		public CGRect Bounds { get; set; }
		public CALayer Mask { get; set; }
		/// <summary>
		/// The list starts empty and AddSublayer only appends, whereas CoreAnimation reports a
		/// layer with no sublayers as null and first removes an added layer from its former
		/// superlayer.
		/// </summary>
		public List<CALayer> Sublayers { get; } = new List<CALayer>();
		public void AddSublayer(CALayer layer) => Sublayers.Add(layer);
	}

	public class CAShapeLayer : CALayer
	{
		public CGPath Path { get; set; }
		public CGColor FillColor { get; set; }
		public CGColor StrokeColor { get; set; }
		public double LineWidth { get; set; }
	}
}

namespace ObjCRuntime
{
	public class Selector
	{
		public Selector(string name) { Name = name; }
		public string Name { get; }
		public override string ToString() => Name;
	}

	public class Class
	{
		public Class(string name) { Name = name; }
		public string Name { get; }
	}
}
