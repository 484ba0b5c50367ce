/*
 * Builds a four-variable QUBO with weights on diagonal pairs (i, i) and couplings on pairs i < j.
 * It sends the QUBO to the simulated-annealing solver over HTTP and prints each variable of the
 * returned best state with its bit.
 */
using System;
using System.Collections.Generic;
using Ixnomex.Initium;

namespace Ixnomex.Initium.Examples;

class BasicQuboClient
{
    static void Main(string[] args)
    {
        var qubo = new Dictionary<List<int>, double>();

        CreateQuboEntry(qubo, 0, 0, 3.4);
        CreateQuboEntry(qubo, 1, 1, 4.5);
        CreateQuboEntry(qubo, 2, 2, 2.1);
        CreateQuboEntry(qubo, 3, 3, -2.4);
        CreateQuboEntry(qubo, 0, 1, 2.2);
        CreateQuboEntry(qubo, 0, 2, 3.4);
        CreateQuboEntry(qubo, 1, 2, 4.5);
        CreateQuboEntry(qubo, 0, 3, -2.0);
        CreateQuboEntry(qubo, 1, 3, 4.5678);
        CreateQuboEntry(qubo, 2, 3, -3.22);


        // Host and port from args[0] and args[1], else 203.0.113.10 and 80; then 1000 iterations,
        // start temperature 10, cooling rate 0.01, 10 reads, 3600 s timeout.
        string host = args.Length > 0 ? args[0] : "203.0.113.10";
        int port = args.Length > 1 ? int.Parse(args[1]) : 80;
        IxnomexInitiumSASolver solver = new IxnomexInitiumSASolver(host, port, 1000, 10, 0.01, 10, 3600);

        Dictionary<string, object> solution = solver.Solve(qubo);
        // best_state maps each original variable key, as a decimal string, to its boxed int bit.
        Dictionary<string, object> bestState = (Dictionary<string, object>)solution["best_state"];

        Console.WriteLine("Solution:");

        foreach (var entry in bestState)
        {
            Console.WriteLine($"{entry.Key}: {entry.Value}");
        }
    }

    static void CreateQuboEntry(Dictionary<List<int>, double> qubo, int i, int j, double v)
    {
        // A fresh list per call is a new key by reference, so repeating a pair such as (0, 1) adds
        // a second entry rather than overwriting the first.
        var entry = new List<int> { i, j };
        qubo[entry] = v;
    }
}
