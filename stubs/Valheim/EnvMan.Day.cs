// Stand-in for the game's EnvMan day: where in its day the world's clock stands. The game gives night 30 percent of
// the day, 15 at each end; RescaleDayFraction stretches those ends over the first and last quarter of the day's
// fraction (night is below 0.25 and above 0.75), and morning starts where the first end closes.
using System;

public partial class EnvMan
{
    /// <summary>The day's fraction, with night over its first and last quarter: the debug time while it is set.</summary>
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
        long length = Math.Max(1L, m_dayLengthSec);
        return RescaleDayFraction((float)(now % length / length));
    }

    private float RescaleDayFraction(float fraction)
    {
        if (fraction >= 0.15f && fraction <= 0.85f) return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
        return fraction < 0.5f ? fraction / 0.15f * 0.25f : 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
    }

    /// <summary>The clock's seconds at which the day's morning starts.</summary>
    public double GetMorningStartSec(int day) => day * (double)m_dayLengthSec + m_dayLengthSec * 0.15f;

    public static bool IsAfternoon()
    {
        float fraction = instance != null ? instance.GetDayFraction() : 0.5f;
        return fraction > 0.5f && fraction < 0.75f;
    }

    public static bool CanSleep() => IsAfternoon() || IsNight();
}
