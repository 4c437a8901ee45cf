/*
 * A plain 2-D point in plot coordinates with Euclidean distance, plus a Deconstruct so it unpacks
 * as (x, y).
 */
using System;

namespace TallaVia.Models;

public struct Point
{
    public double X;
    public double Y;

    public Point(double x, double y)
    {
        X = x;
        Y = y;
    }
    
    public static double Distance(Point point1, Point point2) =>
        Math.Sqrt(Math.Pow(point1.X - point2.X, 2) + Math.Pow(point1.Y - point2.Y, 2));

    public void Deconstruct(out double x, out double y)
    {
        x = X;
        y = Y;
    }
}
