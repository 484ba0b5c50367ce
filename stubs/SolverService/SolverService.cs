// Stand-in for the remote QUBO solver service, which can't be had here. It serves the two routes
// that the clients in src/Ixnomex/Initium call, /api/sa and /api/tabu, on 127.0.0.1, and really
// anneals and really runs tabu search.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SolverService;

public static class SolverService
{
    /// <summary>
    /// Usage: SolverService PORT. Serves until the process is ended.
    /// </summary>
    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]));
        Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Starts listening on 127.0.0.1 and answers requests one at a time on a background task.
    /// </summary>
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                if (path != "/api/sa" && path != "/api/tabu")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                JObject answer;
                try
                {
                    answer = Answer(path == "/api/sa", JObject.Parse(body));
                }
                catch (Exception e)
                {
                    answer = new JObject { { "error", e.Message } };
                }
                // Failures go in the body with status 200, as the clients read them.
                using (var writer = new StreamWriter(context.Response.OutputStream))
                {
                    writer.Write(answer.ToString());
                }
                context.Response.Close();
            }
        });
        return listener;
    }

    private static JObject Answer(bool anneal, JObject request)
    {
        var rows = request["qubo"].ToObject<List<double[]>>();
        int maxIter = (int)request["max_iter"];
        if (rows.Count == 0)
        {
            return new JObject { { "error", "qubo is empty" } };
        }
        if (maxIter < 1)
        {
            return new JObject { { "error", "max_iter must be at least 1" } };
        }
        if (anneal && (int)request["num_reads"] < 1)
        {
            return new JObject { { "error", "num_reads must be at least 1" } };
        }

        var qubo = new Qubo(rows);
        var clock = Stopwatch.StartNew();
        double seconds = (double)request["timeout"];
        Func<bool> late = () => clock.Elapsed.TotalSeconds >= seconds;
        int[] best = anneal
            ? qubo.Anneal(maxIter, (double)request["temp"], (double)request["cooling_rate"], (int)request["num_reads"], late)
            : qubo.TabuSearch(maxIter, (int)request["tabu_tenure"], late);

        var bits = new JObject();
        for (int i = 0; i < best.Length; i++)
        {
            bits[i.ToString()] = best[i];
        }
        return new JObject { { "bits", bits }, { "value", qubo.Energy(best) } };
    }
}

/// <summary>
/// A QUBO over indices 0..n-1 given as rows [i, j, w]; repeated pairs add up.
/// </summary>
public class Qubo
{
    private List<double[]> rows;
    private double[,] coupling;
    private Random random = new Random();

    public Qubo(List<double[]> rows)
    {
        this.rows = rows;
        int n = 0;
        foreach (var row in rows)
        {
            n = Math.Max(n, (int)Math.Max(row[0], row[1]) + 1);
        }
        // Symmetric: a linear term sits on the diagonal, a pair's weight at both [i,j] and [j,i].
        this.coupling = new double[n, n];
        foreach (var row in rows)
        {
            int i = (int)row[0], j = (int)row[1];
            this.coupling[i, j] += row[2];
            if (i != j)
            {
                this.coupling[j, i] += row[2];
            }
        }
    }

    private int Size => coupling.GetLength(0);

    /// <summary>
    /// Sum of w * x_i * x_j over all rows.
    /// </summary>
    public double Energy(int[] x)
    {
        double energy = 0;
        foreach (var row in rows)
        {
            energy += row[2] * x[(int)row[0]] * x[(int)row[1]];
        }
        return energy;
    }

    /// <summary>
    /// The change in energy when bit k of x is flipped.
    /// </summary>
    private double FlipDelta(int[] x, int k)
    {
        double field = coupling[k, k];
        for (int j = 0; j < Size; j++)
        {
            if (j != k)
            {
                field += coupling[k, j] * x[j];
            }
        }
        return x[k] == 0 ? field : -field;
    }

    private int[] RandomState()
    {
        var x = new int[Size];
        for (int i = 0; i < x.Length; i++)
        {
            x[i] = random.Next(2);
        }
        return x;
    }

    /// <summary>
    /// numReads runs from random states, each of maxIter single-bit flips accepted by the
    /// Metropolis rule while the temperature falls by coolingRate each step; returns the best
    /// state seen.
    /// </summary>
    public int[] Anneal(int maxIter, double temp, double coolingRate, int numReads, Func<bool> late)
    {
        int[] best = null;
        double bestEnergy = double.PositiveInfinity;
        for (int read = 0; read < numReads; read++)
        {
            int[] x = RandomState();
            double energy = Energy(x);
            double t = temp;
            for (int step = 0; ; step++)
            {
                if (energy < bestEnergy)
                {
                    best = (int[])x.Clone();
                    bestEnergy = energy;
                }
                if (step == maxIter || late())
                {
                    break;
                }
                int k = random.Next(Size);
                double delta = FlipDelta(x, k);
                if (delta <= 0 || random.NextDouble() < Math.Exp(-delta / t))
                {
                    x[k] = 1 - x[k];
                    energy += delta;
                }
                t *= 1 - coolingRate;
            }
        }
        return best;
    }

    /// <summary>
    /// From a random state, each of maxIter steps flips the bit giving the lowest energy among
    /// those not tabu, or a tabu one that beats the best so far; a flipped bit stays tabu for
    /// tabuTenure steps. Returns the best state seen.
    /// </summary>
    public int[] TabuSearch(int maxIter, int tabuTenure, Func<bool> late)
    {
        int[] x = RandomState();
        double energy = Energy(x);
        int[] best = (int[])x.Clone();
        double bestEnergy = energy;
        var tabuUntil = new int[Size];
        for (int step = 0; step < maxIter && !late(); step++)
        {
            int move = -1;
            double moveDelta = double.PositiveInfinity;
            for (int k = 0; k < Size; k++)
            {
                double delta = FlipDelta(x, k);
                bool allowed = tabuUntil[k] <= step || energy + delta < bestEnergy;
                if (allowed && delta < moveDelta)
                {
                    move = k;
                    moveDelta = delta;
                }
            }
            if (move < 0)
            {
                continue;
            }
            x[move] = 1 - x[move];
            energy += moveDelta;
            tabuUntil[move] = step + 1 + tabuTenure;
            if (energy < bestEnergy)
            {
                best = (int[])x.Clone();
                bestEnergy = energy;
            }
        }
        return best;
    }
}
