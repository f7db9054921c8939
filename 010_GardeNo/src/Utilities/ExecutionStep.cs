using System;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Utilities
{
  /// <summary>
  /// Collection of steps to execute one at a time, supporting forward and backward navigation.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class ExecutionStep<T> : Taggable
  {
    private int    currentIndex    = 0;
    private T [] stepValues = null;

    /// <summary>
    /// Fixed at construction and never below the starting index. Moving past it ends the sequence.
    /// </summary>
    private readonly int maxIndex;

    /// <summary>
    /// Starts with no steps and an unbounded maximum, so Step falls back to the index (when T
    /// accepts an int) or to the default value.
    /// </summary>
    public ExecutionStep() : this(0, Int32.MaxValue, new T[0])
    {
    }

    /// <summary>
    /// Constructs a new execution step instance, initializing with default values.
    /// </summary>
    /// <param name="steps"></param>
    public ExecutionStep(params T[] steps) : this(0, ArgumentChecker.CheckNotNull(steps, "should contain valid execution steps").Length - 1, steps)
    {
    }

    /// <summary>
    /// Constructs a new execution step instance, intializing with custom values.
    /// </summary>
    /// <param name="initialStep"></param>
    /// <param name="maxStep"></param>
    /// <param name="steps"></param>
    public ExecutionStep(int initialStep, int maxStep = Int32.MaxValue, params T[] steps)
    {
      // A negative start is raised to 0. For the params constructor the maximum is steps.Length -
      // 1, so an empty array gives -1, which is raised to 0.
      currentIndex    = Math.Max(0, initialStep);
      maxIndex = Math.Max(currentIndex, maxStep);
      stepValues  = steps;
    }

    /// <summary>
    /// Reads the current execution step and returns its value.
    /// </summary>
    public T   Step
    {
      get
      {
        // Also covers the finished state (-1) and an index past the stored steps.
        if (stepValues != null && stepValues.Length > currentIndex && currentIndex >= 0)
        {
          return stepValues[currentIndex];
        }
        else if (typeof(T).IsAssignableFrom(typeof(int)))
        {
          // Used when T can hold an int, for example int or object; the step value is then the
          // index itself.
          return (T) currentIndex.ConvertTo(typeof(T));
        }
        else
        {
          return default(T);
        }
      }
    }

    /// <summary>
    /// Reads the current execution index.
    /// </summary>
    public int StepIndex => currentIndex;

    /// <summary>
    /// Tells if the steps are finished.
    /// </summary>
    public bool Finished => currentIndex < 0;

    /// <summary>
    /// Resets the execution steps to the beginning.
    /// </summary>
    public void Reset()
    {
      currentIndex = 0;
    }

    /// <summary>
    /// Moves to the next step using relative increments.
    /// </summary>
    /// <param name="increment"></param>
    /// <returns></returns>
    public bool Next(int increment = 1)
    {
      // Only non-negative increments are allowed; use Prev to move backwards.
      ArgumentChecker.CheckRange(increment, 0, Int32.MaxValue, "should represent a valid increment");
      currentIndex += increment;
      if (currentIndex > maxIndex)
      {
        // -1 marks the sequence as finished, which Finished and Step rely on.
        currentIndex = -1;
        return false;
      }
      else
      {
        return true;
      }
    }

    /// <summary>
    /// Moves to the next step using an absolute step as destination.
    /// </summary>
    /// <param name="step"></param>
    /// <returns></returns>
    public bool Next(T step)
    {
      ArgumentChecker.CheckNotNull(step, "should not be null");
      // The search starts after the current step. From the finished state (-1) it restarts at
      // index 0. With steps {a,b,c} at index 0, Next(c) moves to 2.
      currentIndex++;
      if (stepValues != null && stepValues.Length > currentIndex && currentIndex >= 0)
      {
        // If no step matches, the index stops at Length. That exceeds maxIndex when maxIndex is
        // Length - 1, so the sequence finishes.
        while (currentIndex < stepValues.Length && !(Equals(stepValues[currentIndex], step)))
        {
          currentIndex++;
        }
      }

      if (currentIndex > maxIndex)
      {
        currentIndex = -1;
        return false;
      }
      else
      {
        return true;
      }
    }

    /// <summary>
    /// Moves to the previous step using relative decrements.
    /// </summary>
    /// <param name="decrement"></param>
    /// <returns></returns>
    public bool Prev(int decrement = 1)
    {
      ArgumentChecker.CheckRange(decrement, 0, Int32.MaxValue, "should represent a valid decrement");
      currentIndex -= decrement;
      // Stepping back before the first step also ends the sequence, rather than clamping to 0.
      if (currentIndex < 0)
      {
        currentIndex = -1;
        return false;
      }
      else
      {
        return true;
      }
    }

    /// <summary>
    /// Always returns the last step.
    /// </summary>
    public void Last()
    {
      // Moves directly to the finished state.
      currentIndex = -1;
    }

    /// <summary>
    /// Creates a tag to attach to the execution step.
    /// </summary>
    /// <typeparam name="X"></typeparam>
    /// <param name="value"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    public new ExecutionStep<T> SetTag<X>(X value, int index = 0)
    {
      // Returns this so tagging can be chained on the concrete type.
      base.SetTag(value, index);
      return this;
    }
  }
}
