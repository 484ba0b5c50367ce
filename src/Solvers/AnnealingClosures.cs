/*
 * Converts weighted index-pair entries into ordered triples and wraps curried functions from a
 * string to an int-to-string function. The edge mapper reads its solver field, which must be set
 * before Invoke runs. The curry closure applies its outer function to a string and passes the
 * resulting function to the string closure, which forwards each number to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Ixnomex.Initium;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;


namespace Solvers
{
  internal static class AnnealingClosures
  {
    [Serializable]
    internal sealed class AnnealingEdgeMapper : FSharpFunc<KeyValuePair<FSharpList<int>, double>, FSharpList<object>>
    {
      /// <summary>
      /// Both key elements are mapped through this object's Index, so a null field makes Invoke
      /// throw.
      /// </summary>
      public IxnomexInitiumSASolver @this;

      public override FSharpList<object> Invoke(KeyValuePair<FSharpList<int>, double> entry)
      {
        var i = @this.Index(entry.Key[0]);
        var j = @this.Index(entry.Key[1]);
        // Sorting the mapped pair makes the key order irrelevant: if the two keys map to 7 and 3,
        // the result is [3; 7; weight] either way.
        var min = Math.Min(i, j);
        var max = Math.Max(i, j);
        var weight = entry.Value;
        // The two ints and the double are boxed into one object list, so readers must cast
        // position 0 and 1 to int and position 2 to double.
        return FSharpList<object>.Cons(min, FSharpList<object>.Cons(max, FSharpList<object>.Cons(weight, FSharpList<object>.Empty)));
      }
    }

    [Serializable]
    internal sealed class AnnealingStringClosure : FSharpFunc<int, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<int, string> Inner;

      [DebuggerNonUserCode]
      internal AnnealingStringClosure(FSharpFunc<int, string> inner)
      {
        this.Inner = inner;
      }

      public override string Invoke(int number)
      {
        return Inner.Invoke(number);
      }
    }

    [Serializable]
    internal sealed class AnnealingCurryClosure : FSharpFunc<string, FSharpFunc<int, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<int, string>> Outer;

      [DebuggerNonUserCode]
      internal AnnealingCurryClosure(FSharpFunc<string, FSharpFunc<int, string>> outer)
      {
        this.Outer = outer;
      }

      public override FSharpFunc<int, string> Invoke(string text)
      {
        // Each call builds a new wrapper around the function the outer closure returns for this
        // text.
        var inner = Outer.Invoke(text);
        return new AnnealingStringClosure(inner);
      }
    }
  }
}
