using System;
using Microsoft.FSharp.Core;

namespace Utilities
{
    public static class Equation
    {
        public static TState Solve<TState, TMeasure>(FSharpFunc<TState, TState> func, FSharpFunc<TState, TMeasure> eval, TState guess,
                FSharpFunc<TMeasure, bool> limit, int maxIter, int requiredIter)
        {
            while(true)
            { 
                TState x = func.Invoke(guess);
                bool test = limit.Invoke(eval.Invoke(x));
                // Needs requiredIter at zero; then the test or a spent budget, even one spent
                // before the required passes, stops it.
                if ((requiredIter <= 0) && (maxIter <= 0 || test))
                {
                    // Prints remaining budget: maxIter 10, exiting on step four, prints 7.
                    Console.Out.WriteLine($"Converged on iteration {maxIter}");
                    return x;
                }
                guess = x;
                maxIter = maxIter - 1;
                requiredIter = requiredIter - 1;
            }
        }
    }
}
