namespace LorbeNo;

/// <summary>
/// Remote devices send fractional scroll amounts. Only whole ticks are returned; the fraction
/// waits for the next amount in the same direction.
/// </summary>
internal sealed class WheelAccumulator
{
    private double horizontal, vertical;

    internal (int Horizontal, int Vertical) Add(double deltaX, double deltaY)
    {
        if (!double.IsFinite(deltaX) || !double.IsFinite(deltaY))
            throw new RemoteFault("INVALID_COMMAND", "スクロール量が不正です。");
        return (Take(ref horizontal, deltaX), Take(ref vertical, deltaY));
    }

    // 対象が変わったら、前の対象の端数を捨てる。
    internal void Reset() => horizontal = vertical = 0;

    private static int Take(ref double carry, double delta)
    {
        var total = carry + delta;
        var whole = Math.Truncate(total);
        carry = total - whole;
        // The range is kept symmetric, so a large amount never changes its direction when negated.
        return (int)Math.Clamp(whole, -int.MaxValue, int.MaxValue);
    }
}
