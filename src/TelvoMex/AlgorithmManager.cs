using System;

// The smoothing algorithms a channel's curve can be computed with (OptionsDesktop.curAlgor)
public static class AlgorithmManager
{
    public static class AlgoType
    {
        public const int HardwareAlgPhoton = 0;         // "_quest": the device's photon counts
        public const int MathSmoothing = 1;             // "_math": moving average first
    }

    const int BASELINE_POINTS = 4;
    const int WINDOW = 5;

    // Y of each point: the curve less its starting level, so Y starts near 0 and rises with the signal
    public static double[] Apply(int algorithm, double[] raw)
    {
        double[] y = algorithm == AlgoType.MathSmoothing ? MovingAverage(raw, WINDOW) : (double[])raw.Clone();
        int cnt = Math.Min(BASELINE_POINTS, y.Length);
        double baseline = 0;
        for (int i = 0; i < cnt; i++)
        {
            baseline += y[i] / cnt;
        }
        for (int i = 0; i < y.Length; i++)
        {
            y[i] -= baseline;
        }
        return y;
    }

    // Centred mean over the window, narrower at both ends
    static double[] MovingAverage(double[] raw, int window)
    {
        double[] y = new double[raw.Length];
        int half = window / 2;
        for (int i = 0; i < raw.Length; i++)
        {
            int from = Math.Max(0, i - half);
            int to = Math.Min(raw.Length - 1, i + half);
            double sum = 0;
            for (int j = from; j <= to; j++)
            {
                sum += raw[j];
            }
            y[i] = sum / (to - from + 1);
        }
        return y;
    }
}
