/*
 * Static helpers that draw on an Avalonia Canvas: a centred dot, a pie-shaped progress wedge
 * (outlined or filled), a check mark, a horizontal line whose ends can be moved, and a full clear.
 * With replace set, the shape methods reuse the first existing child of the same shape type
 * (Polygon, Path or Polyline) and update it in place, so repeated progress redraws do not pile up
 * children. AddFillCircle builds its outline point by point and passes it to AddPolygon, so it
 * follows the same reuse rule. Wedges start at the top (-90 degrees) and grow clockwise on the
 * y-down canvas, inside a square of side 2*radius at the canvas origin.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

public class CanvasHelper
{
    public CanvasHelper()
    {
    }

    public static void AddPoint(Canvas canvas, int x, int y, int w, SolidColorBrush Color)
    {
        var dot = new Ellipse { Width = w, Height = w, Fill = Color };

        // Canvas places a child by its top-left corner, so half the diameter is subtracted to
        // centre the dot; w=10 at (50,50) puts the corner at (45,45).
        Canvas.SetLeft(dot, x - dot.Width / 2);
        Canvas.SetTop(dot, y - dot.Height / 2);

        canvas.Children.Add(dot);
    }


    /// <summary>
    /// Only the X of each end changes and each end keeps its Y, so a horizontal line can grow from
    /// `from` to `to` like a loading bar.
    /// </summary>
    public static void UpdateLineAsLoader(Line line,int from, int to)
    {
        line.StartPoint = new Avalonia.Point(from, line.StartPoint.Y);
        line.EndPoint = new Avalonia.Point(to, line.EndPoint.Y);
    }
    public static void AddPolygon(Canvas canvas, List<Avalonia.Point> pts, SolidColorBrush Color, bool replace = false)
    {
        Polygon poly;
        Polygon[] existing_polygons = canvas.Children.OfType<Polygon>().ToArray();

        // An existing polygon is reused only when one exists and replace is true; otherwise a new
        // one is built.
        if( existing_polygons.Length > 0 & replace)
        {
            poly = existing_polygons[0];
        }
        else
        {
            poly = new Polygon();
        }


        poly.Fill = Color;
        poly.Points = pts;

        // Only a newly built polygon is added; a reused one is already a child of the canvas.
        if ( existing_polygons.Length == 0 || replace == false)
        {
            canvas.Children.Add(poly);
        }
    }

    public static void AddArc(Canvas canvas,float percent01,float radius, SolidColorBrush Color, bool replace = false)
    {

        Path arc;
        Path[] existing_paths = canvas.Children.OfType<Path>().ToArray();

        if (existing_paths.Length > 0 & replace)
        {
            arc = existing_paths[0];
        }
        else
        {
            arc = new Path();
        }
        // The casts truncate, so radius 20.7 gives a centre of (20,20).
        int centerX = (int)radius;
        int centerY = (int)radius;
        int currentX = (int)radius;
        int currentY = 0;

        // The angle is measured from the top; percent01=0.25 gives (90-90)%360=0 degrees, so the
        // end point is (2r, r), the right middle.
        double angleRadians = toRad((360 * percent01 - 90) % 360);

        int lastX = (int)(radius + (Math.Cos(angleRadians) * radius));
        int lastY = (int)(radius + (Math.Sin(angleRadians) * radius));


        int sizeX = (int)radius;
        int sizeY = (int)radius;
        int rotationAngle = 0;
        // At half a turn or more the large-arc flag is 1, so the arc takes the long way round;
        // sweep 1 draws in the positive-angle direction, clockwise on screen.
        int isLargeArc = (percent01 < 0.5) ? 0 : 1;
        int sweepDirection = 1;

        // The path moves to the top centre, arcs to the end point, then draws lines to the centre
        // and back to the start, which outlines a wedge.
        string pathData =
            $"M {currentX},{currentY} A {sizeX},{sizeY} {rotationAngle} {isLargeArc},{sweepDirection} " +
            $"{lastX} {lastY} L {centerX},{centerY} L {currentX},{currentY}";

        arc.Data = Avalonia.Media.Geometry.Parse(pathData);
        arc.StrokeThickness = 1;
        arc.Stroke = Color;

        if (existing_paths.Length == 0 || replace == false)
        {
            canvas.Children.Add(arc);
        }

    }

    public static void AddFillCircle(Canvas canvas, float percent01, float radius, SolidColorBrush Color, bool replace = false)
    {
        List<Avalonia.Point> arc_polygon = new List<Avalonia.Point>();

       
        // The 0.5-degree step gives 720*percent01 points; percent01=0.25 gives 180 points from -90
        // to -0.5 degrees.
        float step = 0.5f;
        int iterations = (int)(360f / step * (360 * percent01) / 360);
        float index_angle = -90;
        for (int i = 0; i < iterations; i++)
        {
            float angleRadians = toRad(index_angle);

            int x = (int)(radius + (Math.Cos(angleRadians) * radius));
            int y = (int)(radius + (Math.Sin(angleRadians) * radius));
            index_angle += step;
            // The modulo keeps the running angle inside one turn.
            index_angle = index_angle % 360;

            arc_polygon.Add(new Avalonia.Point(x, y));
        }

        // The loop stops one step short of the target angle, so the exact end point is added here.
        int lastX = (int)(radius + (Math.Cos(toRad((360 * percent01 - 90) % 360)) * radius));
        int lastY = (int)(radius + (Math.Sin(toRad((360 * percent01 - 90)%360)) * radius));

        arc_polygon.Add(new Avalonia.Point(lastX, lastY));
        // The centre and then the top start point close the wedge into a filled shape.
        arc_polygon.Add(new Avalonia.Point(radius, radius));
        arc_polygon.Add(new Avalonia.Point(radius, 0));

        AddPolygon(canvas, arc_polygon, Color,replace);
    }

    public static void AddCheck(Canvas canvas,float size,float thickness,float centerX,float centerY, SolidColorBrush Color, bool replace = false)
    {

        List<Avalonia.Point> pts = new List<Avalonia.Point>();

        // Points of a check in a size-by-size box: left arm at 70% height, bottom at 35% width,
        // tip at the top-right corner.
        pts.Add(new Avalonia.Point(0, size * 0.7));
        pts.Add(new Avalonia.Point(size*0.35, size));
        pts.Add(new Avalonia.Point(size, 0));

        // The shift moves the box so its centre lands on (centerX, centerY); size 20 at (50,50)
        // gives offset (40,40) and points (40,54), (47,60), (60,40).
        Avalonia.Point middle_offset = new Avalonia.Point(centerX - (size / 2),centerY-(size/2));

        for(int i = 0; i < pts.Count; i++)
        {
            pts[i] += middle_offset;
        }


        Polyline check;
        Polyline[] existing_polylines = canvas.Children.OfType<Polyline>().ToArray();

        if (existing_polylines.Length > 0 & replace)
        {
            check = existing_polylines[0];
        }
        else
        {
            check = new Polyline();
        }

        check.Stroke = Color;
        check.StrokeThickness = thickness;
        check.Points = pts;
        // Round caps soften the ends of the two strokes.
        check.StrokeLineCap= PenLineCap.Round;

        if (existing_polylines.Length == 0 || replace == false)
        {
            canvas.Children.Add(check);
        }

    }

    /// <summary>
    /// Removes every child, so the next replace call builds fresh shapes.
    /// </summary>
    public static void ClearCanvas(Canvas canvas)
    {
        canvas.Children.Clear();
    }

    /// <summary>
    /// Degrees to radians, for example 180 gives pi.
    /// </summary>
    private static float toRad(float angle)
    {
        return (float)(Math.PI * angle / 180);
    }

    /// <summary>
    /// Shared brushes built once from fixed RGB values.
    /// </summary>
    public static SolidColorBrush _Green = new SolidColorBrush(Avalonia.Media.Color.FromRgb(30, 215, 96));
    public static SolidColorBrush _LightGray = new SolidColorBrush(Avalonia.Media.Color.FromRgb(200, 200, 200));
    public static SolidColorBrush _White = new SolidColorBrush(Avalonia.Media.Color.FromRgb(250, 250, 250));
    public static SolidColorBrush _Red = new SolidColorBrush(Avalonia.Media.Color.FromRgb(231, 64, 50));

}
