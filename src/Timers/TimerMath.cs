namespace TortaTra.Timers
{
    internal static class TimerMath
    {
    }
}
