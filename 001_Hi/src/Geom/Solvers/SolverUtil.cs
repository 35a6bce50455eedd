namespace Hi.Geom.Solvers;

/// <summary>
/// Derivative-free minimisation by compass search: each coordinate is stepped both ways, a step
/// that lowers the objective is kept and its step grows, a step that fails shrinks.
/// </summary>
public static class SolverUtil
{
    /// <summary>
    /// Minimises <paramref name="aggregate"/> of the distances of <paramref name="func"/> from
    /// <paramref name="targets"/>, starting at <paramref name="init"/> with the given steps.
    /// Yields the objective change and the parameters after each sweep.
    /// </summary>
    public static IEnumerable<(double convergence, double[] workingParas)> SolveArray(
        Func<double[], double[]> func, double[] init, double[] steps, double[] targets,
        Func<double[], double> aggregate, double growth, int maxIteration)
    {
        double Objective(double[] x) => aggregate(func(x).Select((v, i) => Math.Abs(v - targets[i])).ToArray());
        var x = (double[])init.Clone();
        var step = (double[])steps.Clone();
        double current = Objective(x);
        for (int iteration = 0; iteration < maxIteration; iteration++)
        {
            double before = current;
            for (int i = 0; i < x.Length; i++)
            {
                bool improved = false;
                foreach (double sign in new[] { 1.0, -1.0 })
                {
                    double keep = x[i];
                    x[i] = keep + sign * step[i];
                    double trial = Objective(x);
                    if (trial < current)
                    {
                        current = trial;
                        improved = true;
                        break;
                    }
                    x[i] = keep;
                }
                step[i] *= improved ? growth : 1 / growth;
            }
            yield return (before - current, (double[])x.Clone());
            if (step.All(s => s < 1e-15))
                yield break;
        }
    }

    /// <summary>
    /// Repeats <see cref="SolveArray"/> from the best point found, with fresh steps, for up to
    /// <paramref name="depth"/> rounds, stopping once a round improves by less than
    /// <paramref name="tolerance"/>; <paramref name="onRound"/> sees each round's best point.
    /// Yields the best parameters after each round.
    /// </summary>
    public static IEnumerable<(double[] bestPara, double bestValue)> DeepSolveArray(
        Func<double[], double[]> func, int outputNum, double[] init, double[] steps, double tolerance,
        Action<double[]> onRound, int depth, double growth, int maxIteration)
    {
        var best = (double[])init.Clone();
        double bestValue = func(best).Take(outputNum).Sum(Math.Abs);
        for (int round = 0; round < depth; round++)
        {
            var last = SolveArray(x => func(x).Take(outputNum).ToArray(), best, steps, new double[outputNum],
                v => v.Sum(), growth, maxIteration).Last();
            double value = func(last.workingParas).Take(outputNum).Sum(Math.Abs);
            bool done = !(bestValue - value > tolerance * Math.Abs(bestValue));
            if (value < bestValue)
                (best, bestValue) = (last.workingParas, value);
            onRound?.Invoke(best);
            yield return ((double[])best.Clone(), bestValue);
            if (done)
                yield break;
        }
    }
}
