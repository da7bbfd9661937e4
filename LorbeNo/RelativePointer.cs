using System.Drawing;

namespace LorbeNo;

/// <summary>
/// Moves the cursor by fractions of the area's size (-1 to 1 per axis). Moves below one pixel are
/// carried until they add up, and the cursor stops at the area's edge pixels.
/// </summary>
internal sealed class RelativePointer
{
    private double carryX, carryY;

    /// <summary>
    /// The next position and the carry it leaves. Nothing changes until Commit, so a move the OS
    /// refuses leaves the carry as it was.
    /// </summary>
    internal readonly record struct Movement(Point Point, double CarryX, double CarryY);

    internal Movement Plan(Rectangle area, Point current, double deltaX, double deltaY)
    {
        // Written so that NaN also fails the range check.
        if (!(Math.Abs(deltaX) <= 1) || !(Math.Abs(deltaY) <= 1))
            throw new RemoteFault("INVALID_COMMAND", "マウスの移動量が不正です。");
        var start = Clamp(area, current);
        var (x, nextX) = Axis(start.X, area.X, area.Width, deltaX, carryX);
        var (y, nextY) = Axis(start.Y, area.Y, area.Height, deltaY, carryY);
        return new Movement(new Point(x, y), nextX, nextY);
    }

    internal void Commit(Movement movement) => (carryX, carryY) = (movement.CarryX, movement.CarryY);

    internal void Reset() => carryX = carryY = 0;

    // 領域の外のカーソルは、最も近い端の画素へ寄せる。
    internal static Point Clamp(Rectangle area, Point point) => new(
        Math.Clamp(point.X, area.X, area.X + area.Width - 1),
        Math.Clamp(point.Y, area.Y, area.Y + area.Height - 1));

    private static (int Position, double Carry) Axis(int position, int origin, int length, double delta, double carry)
    {
        // A delta of 1 crosses the whole area, from its first pixel to its last.
        var total = carry + delta * (length - 1);
        var whole = Math.Truncate(total);
        var target = position + whole;
        // At an edge the excess is dropped, so a move back leaves the edge at once.
        if (target < origin) return (origin, 0);
        if (target > origin + length - 1) return (origin + length - 1, 0);
        return ((int)target, total - whole);
    }
}
