/*
 * Runs a QUBO through a remote tabu-search HTTP endpoint and returns the best bit assignment and
 * its cost. Solve first renumbers the caller's variable keys through Index into consecutive
 * indices held in two instance maps. It then posts the iteration cap, tabu tenure, timeout and
 * clause list as JSON to /api/tabu. Finally it translates the index-keyed bits in the reply back
 * to the original keys. The maps are cleared when each Solve begins and ends, so the numbering
 * only holds during one call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Ixnomex.Initium;

public class IxnomexInitiumTabuSolver
{
    private string host;
    private int port;
    private int maxIter;
    private int tabuTenure;
    private int timeout;
    /// <summary>
    /// Filled only by Index, these two maps stay exact inverses, and count always equals how many
    /// distinct keys have been numbered.
    /// </summary>
    private Dictionary<string, int> keysToIndex;
    private Dictionary<int, string> indexToKeys;
    private int count;

    public IxnomexInitiumTabuSolver(string host, int port, int maxIter, int tabuTenure, int timeout)
    {
        this.host = host;
        this.port = port;
        this.maxIter = maxIter;
        this.tabuTenure = tabuTenure;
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
            // Each key list is read at positions 0 and 1 only; a shorter list throws
            // ArgumentOutOfRangeException.
            var i = Index(item.Key[0]);
            var j = Index(item.Key[1]);
            // Sorting the two indices puts the smaller first; a diagonal pair (4, 4) whose key got
            // index 0 is sent as [0, 0, w].
            int min = Math.Min(i, j);
            int max = Math.Max(i, j);

            double weight = item.Value;
            qubo.Add(new List<object> { min, max, weight }); // Ensure the inner items are objects
        }

        Console.WriteLine("Executing Annealer With ...");
        Console.WriteLine($"{indexToKeys.Count} Qubits and...");
        Console.WriteLine($"{qubo.Count} clauses");
        long startTime, endTime;
        startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        JObject requestBody = new JObject
        {
            { "max_iter", maxIter },
            { "tabu_tenure", tabuTenure },
            { "timeout", timeout },
            { "qubo", JToken.FromObject(qubo) }
        };

        Uri url = new Uri($"http://{host}:{port}/api/tabu");

        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "POST";
        request.ContentType = "application/json; utf-8";
        request.Accept = "application/json";
        // The request timeout is milliseconds while the JSON field is seconds; checked arithmetic
        // throws OverflowException when the seconds exceed about 2,147,483.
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

        // An "error" field in the reply is raised as an exception with its text; otherwise the
        // code assumes "bits" and "value" exist.
        if (json.ContainsKey("error"))
        {
            throw new Exception(json["error"].ToString());
        }

        Dictionary<string, int> bits = json["bits"].ToObject<Dictionary<string, int>>();
        double value = json["value"].ToObject<double>();

        Dictionary<string, object> solution = new Dictionary<string, object>();
        foreach (var key in bits.Keys)
        {
            // Each reply key is parsed as an index and looked up in indexToKeys, so a key such as
            // "0" returns to the caller's original variable string.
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
        // Keys are stored as decimal strings, which is also the form they take as keys of
        // best_state.
        string indexKey = key.ToString();
        if (keysToIndex.ContainsKey(indexKey))
        {
            return keysToIndex[indexKey];
        }
        else
        {
            // Unseen keys receive count, then count is advanced, so the value returned is the
            // index just assigned.
            keysToIndex[indexKey] = count;
            indexToKeys[count] = indexKey;
            count++;
            return count - 1;
        }
    }
}
