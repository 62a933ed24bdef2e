namespace ValvaVex;

public static class Fmt
{
    /// <summary>The number and the Russian form for it: 1 обновление, 3 обновления, 11 обновлений.</summary>
    public static string Plural(int n, string one, string few, string many)
    {
        int tens = Math.Abs(n) % 100, last = tens % 10;
        return n + " " + (tens is >= 11 and <= 14 ? many : last == 1 ? one : last is >= 2 and <= 4 ? few : many);
    }
}
