/*
 * Sends a QUBO to a remote simulated-annealing HTTP endpoint and returns the best assignment it
 * reports. Solve renumbers the caller's variable keys into dense indices through Index, which
 * fills two instance maps. It then posts the annealing settings and clause list as JSON and maps
 * the reply's index-keyed bits back to the original keys. The maps and counter are reset at the
 * start and end of every Solve, so indices begin at 0 for each call and mean nothing outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Ixnomex.Initium;

public class IxnomexInitiumSASolver
{
    private string host;
    private int port;
    private int maxIter;
    private double temp;
    private double coolingRate;
    private int numReads;
    private int timeout;
    /// <summary>
    /// keysToIndex and indexToKeys are inverses filled only by Index; count is the next unused
    /// index and equals the number of distinct keys seen so far.
    /// </summary>
    private Dictionary<string, int> keysToIndex;
    private Dictionary<int, string> indexToKeys;
    private int count;

    public IxnomexInitiumSASolver(string host, int port, int maxIter, double temp, double coolingRate, int numReads, int timeout)
    {
        this.host = host;
        this.port = port;
        this.maxIter = maxIter;
        this.temp = temp;
        this.coolingRate = coolingRate;
        this.numReads = numReads;
        this.timeout = timeout;

        this.keysToIndex = new Dictionary<string, int>();
        this.indexToKeys = new Dictionary<int, string>();
        this.count = 0;
    }


    public Dictionary<string, object> Solve(Dictionary<List<int>, double> quboDict)
    {
        keysToIndex.Clear();
        indexToKeys.Clear();
        count = 0;

        List<List<object>> qubo = new List<List<object>>();

        foreach (var item in quboDict)
        {
            // Only the first two items of each key list are read, so every list must hold at least
            // two ints.
            var i = Index(item.Key[0]);
            var j = Index(item.Key[1]);
            // Ordering the dense indices makes each clause [low, high, weight]; for example, if
            // key 5 got index 1 and key 2 got index 0, pair (5, 2) is sent as [0, 1, w].
            int min = Math.Min(i, j);
            int max = Math.Max(i, j);

            double weight = item.Value;
            qubo.Add(new List<object> { min, max, weight }); // Ensure the inner items are objects
        }

        Console.WriteLine("Executing Annealer With ...");
        Console.WriteLine($"{indexToKeys.Count} Qubits");
        Console.WriteLine($"{qubo.Count} clauses");
        long startTime, endTime;
        startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        JObject requestBody = new JObject
        {
            { "max_iter", maxIter },
            { "temp", temp },
            { "num_reads", numReads },
            { "cooling_rate", coolingRate },
            { "timeout", timeout },
            { "qubo", JToken.FromObject(qubo) }
        };

        Uri url = new Uri($"http://{host}:{port}/api/sa");

        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "POST";
        request.ContentType = "application/json; utf-8";
        request.Accept = "application/json";
        // timeout is in seconds, so 3600 becomes 3,600,000 ms; a product past int.MaxValue throws
        // OverflowException instead of wrapping.
        request.Timeout = checked(timeout * 1000);

        using (var streamWriter = new StreamWriter(request.GetRequestStream()))
        {
            streamWriter.Write(requestBody.ToString());
            streamWriter.Flush();
            streamWriter.Close();
        }

        string responseBody;
        using (var response = (HttpWebResponse)request.GetResponse())
        {
            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                responseBody = streamReader.ReadToEnd();
            }
        }

        endTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

        Console.WriteLine("Time Taken " + (endTime - startTime) + " ms");
        JObject json = JObject.Parse(responseBody);

        // A reply containing "error" becomes an exception carrying its text; otherwise "bits" and
        // "value" must both be present.
        if (json.ContainsKey("error"))
        {
            throw new Exception(json["error"].ToString());
        }

        Dictionary<string, int> bits = json["bits"].ToObject<Dictionary<string, int>>();
        double value = json["value"].ToObject<double>();

        Dictionary<string, object> solution = new Dictionary<string, object>();
        foreach (var key in bits.Keys)
        {
            // Reply keys are index strings, so "2" maps back through indexToKeys to the caller's
            // key; an index not assigned in this call throws KeyNotFoundException.
            int keyIndex = int.Parse(key);
            int bitValue = bits[key];
            solution[indexToKeys[keyIndex]] = bitValue;
        }

        keysToIndex.Clear();
        indexToKeys.Clear();
        count = 0;

        var result = new Dictionary<string, object>
        {
            { "best_state", solution },
            { "best_cost", value }
        };

        return result;
    }

    internal int Index(int key)
    {
        string indexKey = key.ToString();
        if (keysToIndex.ContainsKey(indexKey))
        {
            return keysToIndex[indexKey];
        }
        else
        {
            // The first sighting of a key takes the next index, so keys are numbered 0, 1, 2 in
            // the order Solve meets them.
            keysToIndex[indexKey] = count;
            indexToKeys[count] = indexKey;
            count++;
            return count - 1;
        }
    }
}
