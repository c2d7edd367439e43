/*
 * Holds a rectangle as four edge coordinates and derives its size, centre and visual position from
 * them; width and height turn negative when an edge pair is swapped.
 */
namespace FancyInput.Views;

public struct AnchorRect
{
    public double Left, Top, Right, Bottom;

    public double VisualPosX => Left;
    public double VisualPosY => Top;
    public double Width => Right - Left;
    public double Height => Bottom - Top;
    public double CenterX => (Left + Right) / 2;
    public double CenterY => (Top + Bottom) / 2;

    public AnchorRect(double left, double top, double right, double bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }
}
