// Stands in for AutoCAD's Autodesk.AutoCAD.Geometry: only the members TagSync calls.
namespace Autodesk.AutoCAD.Geometry;

public readonly record struct Point2d(double X, double Y);

public readonly record struct Vector3d(double X, double Y, double Z)
{
    public static Vector3d ZAxis => new(0, 0, 1);
}

public readonly record struct Point3d(double X, double Y, double Z)
{
    public static Point3d Origin => new(0, 0, 0);
    public Point3d TransformBy(Matrix3d m) => m.Apply(this);
}

public readonly record struct Scale3d(double X, double Y, double Z)
{
    public Scale3d(double factor) : this(factor, factor, factor) { }
}

/// <summary>Scaling about the origin, then a move: all that block and UCS transforms need here.</summary>
public readonly record struct Matrix3d(Scale3d Scale, Point3d Offset)
{
    public static Matrix3d Identity => new(new Scale3d(1), Point3d.Origin);
    /// <summary>
    /// No rotation here, unlike AutoCAD's full 4x4 Matrix3d.
    /// </summary>
    internal Point3d Apply(Point3d p) =>
        new(p.X * Scale.X + Offset.X, p.Y * Scale.Y + Offset.Y, p.Z * Scale.Z + Offset.Z);
}
