/*
 * Starts the solver service once on a free loopback port, then sends one four-variable QUBO
 * through the annealing and tabu clients and checks the best state, keyed by the caller's ids, and
 * its cost. It also checks that an empty QUBO throws the service's message and that the same
 * solver still solves afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Ixnomex.Initium;
using Xunit;

namespace Ixnomex.Initium.Tests;

/// <summary>
/// Goes through both clients against the stand-in service of stubs/, started here on a free
/// loopback port.
/// </summary>
public class SolverTests
{
    /// <summary>
    /// A static initializer runs once for the class, so every test shares one service.
    /// </summary>
    private static readonly int Port = StartService();

    private static int StartService()
    {
        // Port 0 makes the system pick a free port, and stopping the probe frees it for the
        // service to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        SolverService.SolverService.Start(port);
        return port;
    }

    /// <summary>
    /// The example's QUBO with ids 7, 3, 5, 9 for 0, 1, 2, 3, and the pair (3, 7) given in reverse.
    /// </summary>
    private static Dictionary<List<int>, double> ExampleQubo()
    {
        int[] id = { 7, 3, 5, 9 };
        var qubo = new Dictionary<List<int>, double>();
        void Add(int i, int j, double v) => qubo[new List<int> { id[i], id[j] }] = v;
        Add(0, 0, 3.4);
        Add(1, 1, 4.5);
        Add(2, 2, 2.1);
        Add(3, 3, -2.4);
        Add(1, 0, 2.2);
        Add(0, 2, 3.4);
        Add(1, 2, 4.5);
        Add(0, 3, -2.0);
        Add(1, 3, 4.5678);
        Add(2, 3, -3.22);
        return qubo;
    }

    private static void AssertOptimum(Dictionary<string, object> result)
    {
        // Bits (0, 0, 1, 1) give 2.1 - 2.4 - 3.22 = -3.52, from the diagonals of indices 2 and 3
        // plus their pair, and indices 2 and 3 carry ids 5 and 9.
        var expected = new Dictionary<string, object> { { "7", 0 }, { "3", 0 }, { "5", 1 }, { "9", 1 } };
        Assert.Equal(expected, (Dictionary<string, object>)result["best_state"]);
        Assert.Equal(-3.52, (double)result["best_cost"], 1e-9);
    }

    [Fact]
    public void AnnealingFindsTheOptimumUnderTheCallersIds()
    {
        var solver = new IxnomexInitiumSASolver("127.0.0.1", Port, 1000, 10, 0.01, 10, 60);
        AssertOptimum(solver.Solve(ExampleQubo()));
    }

    [Fact]
    public void TabuFindsTheOptimumUnderTheCallersIds()
    {
        var solver = new IxnomexInitiumTabuSolver("127.0.0.1", Port, 100, 2, 60);
        AssertOptimum(solver.Solve(ExampleQubo()));
    }

    [Fact]
    public void EmptyQuboThrowsTheServiceErrorAndTheSolverThenStillMapsIds()
    {
        var annealer = new IxnomexInitiumSASolver("127.0.0.1", Port, 1000, 10, 0.01, 10, 60);
        var tabu = new IxnomexInitiumTabuSolver("127.0.0.1", Port, 100, 2, 60);
        var solvers = new Func<Dictionary<List<int>, double>, Dictionary<string, object>>[] { annealer.Solve, tabu.Solve };
        foreach (var solve in solvers)
        {
            // Assert.Throws passes only for exactly Exception, not a subclass.
            var error = Assert.Throws<Exception>(() => solve(new Dictionary<List<int>, double>()));
            Assert.Equal("qubo is empty", error.Message);
            // The same instance must still give the optimum after the failed call.
            AssertOptimum(solve(ExampleQubo()));
        }
    }
}
