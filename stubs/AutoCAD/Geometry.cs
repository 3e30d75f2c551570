// Stand-in for Autodesk.AutoCAD.Geometry and Autodesk.AutoCAD.Colors (part of a CAD system, not
// rebuilt here): points, vectors and colours by AutoCAD colour index.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public readonly record struct Point3d(double X, double Y, double Z)
    {
        public double DistanceTo(Point3d point)
        {
            return Math.Sqrt(((X - point.X) * (X - point.X)) + ((Y - point.Y) * (Y - point.Y)) + ((Z - point.Z) * (Z - point.Z)));
        }
    }

    public readonly record struct Vector3d(double X, double Y, double Z);
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByAci = 195
    }

    public sealed class Color : IDisposable
    {
        private Color(short colorIndex)
        {
            ColorIndex = colorIndex;
        }

        public short ColorIndex { get; }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new(colorIndex);

        public void Dispose()
        {
        }
    }
}
