/*
 * Enumerations for the presentation model: animation, bullet, chart, alignment, fill, dash, shape
 * geometry, vertical anchoring and slide transition kinds, used by the readers and writers to
 * describe slide content.
 */
namespace SlideBeam.Core.Model;

public enum AnimationKind { None, Fade, FlyUp, FlyLeft, Zoom, Wipe }
public enum BulletKind { None, Bullet, Number, Check }
public enum ChartKind { Bar, Column, Line, Pie, Donut }
public enum HAlign { Left, Center, Right, Justify }
public enum FillKind { None, Solid, Gradient, Image }
public enum LineDash { Solid, Dash, Dot }
public enum ShapeKind
{
    Rect, RoundRect, Ellipse, Triangle, RightTriangle, Diamond,
    Pentagon, Hexagon, Octagon, Star5, Star8,
    ArrowRight, ArrowLeft, ArrowUp, ArrowDown, Chevron,
    Parallelogram, Trapezoid, Heart, Cloud, Callout,
    Plus, Line, Arrow,
}
public enum VAnchor { Top, Middle, Bottom }
public enum TransitionKind { None, Fade, Push, Wipe, Zoom, Cover, Flip }
