/*
 * Maps tabu-solver edge entries to index-ordered triples and adapts a curried string function. The
 * edge mapper depends on its assigned solver for index lookup. The curry closure wraps every
 * partial result in a forwarding int-to-string closure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Ixnomex.Initium;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;


namespace Solvers
{
  internal static class TabuClosures
  {
    [Serializable]
    internal sealed class TabuEdgeMapper : FSharpFunc<KeyValuePair<FSharpList<int>, double>, FSharpList<object>>
    {
      /// <summary>
      /// Has to be assigned before Invoke; otherwise the first Index call throws a
      /// NullReferenceException.
      /// </summary>
      public IxnomexInitiumTabuSolver @this;

      public override FSharpList<object> Invoke(KeyValuePair<FSharpList<int>, double> entry)
      {
        // Only the first two key elements are read, and any further ones are ignored.
        var i = @this.Index(entry.Key[0]);
        var j = @this.Index(entry.Key[1]);
        // Putting the smaller index first gives each unordered pair one form, so mapped indices 4
        // and 9 give [4; 9; weight] whichever key came first.
        var min = Math.Min(i, j);
        var max = Math.Max(i, j);
        var weight = entry.Value;
        return FSharpList<object>.Cons(min, FSharpList<object>.Cons(max, FSharpList<object>.Cons(weight, FSharpList<object>.Empty)));
      }
    }

    [Serializable]
    internal sealed class StringFromIntClosure : FSharpFunc<int, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<int, string> Inner;

      [DebuggerNonUserCode]
      internal StringFromIntClosure(FSharpFunc<int, string> inner)
      {
        this.Inner = inner;
      }

      public override string Invoke(int number)
      {
        // Passes the number straight through, so the result is whatever the wrapped function
        // returns.
        return Inner.Invoke(number);
      }
    }

    [Serializable]
    internal sealed class StringCurryClosure : FSharpFunc<string, FSharpFunc<int, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<int, string>> Outer;

      [DebuggerNonUserCode]
      internal StringCurryClosure(FSharpFunc<string, FSharpFunc<int, string>> outer)
      {
        this.Outer = outer;
      }

      public override FSharpFunc<int, string> Invoke(string text)
      {
        // The outer function is applied once per call, and its result is wrapped rather than
        // returned directly.
        var inner = Outer.Invoke(text);
        return new StringFromIntClosure(inner);
      }
    }
  }
}
