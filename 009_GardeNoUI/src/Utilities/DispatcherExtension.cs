/*
 * Extension methods for a WPF Dispatcher that pause, delay or marshal delegate calls. Sleep waits
 * without freezing the dispatcher thread: it pushes a nested frame through a DispatcherTrigger
 * that a one-shot DispatcherWaitTimer fires. On other threads it falls back to plain thread
 * blocking. Each typed InvokeDelayed overload forwards to the Delegate overload, which schedules
 * the call on a DispatcherWaitTimer. Each typed InvokeIfNeeded overload forwards to the
 * Delegate-and-result overload, which marshals only when the caller is off the dispatcher thread.
 * The Invoke and InvokeFunc overloads check arguments and forward to the dispatcher's synchronous
 * Invoke, casting the returned object for functions.
 */
#region

using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

#endregion

namespace GardeNo.UI.Utilities
{
   public static class DispatcherExtension
   {
      /// <summary>
      /// Blocks for sleepTime. On the dispatcher's own thread it waits in a nested frame, so queued
      /// dispatcher work keeps running meanwhile; on any other thread it blocks that thread. When
      /// setStopAction is given, it receives an action that ends the wait early. setStopAction is
      /// called before the wait starts, so if it runs the action at once, the wait is skipped on
      /// both paths.
      /// </summary>
      public static void Sleep(this Dispatcher dispatcher, TimeSpan sleepTime, Action<Action> setStopAction = null)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         // CheckAccess is true only on the dispatcher's thread; blocking that thread with
         // Thread.Sleep would stall all of its queued work, hence the nested frame below.
         if (dispatcher.CheckAccess())
         {
            // The trigger's constructor resets it, so WaitForTrigger below blocks until Fire is
            // called, either by the timer or by the stop action.
            DispatcherTrigger dispatcherTrigger = new DispatcherTrigger(dispatcher);
            // The timer calls Fire once after sleepTime with a single null argument; the
            // one-element array matches Fire's one parameter, which the DispatcherWaitTimer
            // constructor checks.
            DispatcherWaitTimer dispatcherTimer = new DispatcherWaitTimer(dispatcher, DispatcherPriority.Normal,
               sleepTime, new Action<object>(dispatcherTrigger.Fire), new object[1]);
            if (setStopAction != null)
            {
               // Stopping the timer first means it no longer calls Fire when sleepTime elapses;
               // Fire then ends the nested frame. If this runs before WaitForTrigger starts, the
               // trigger is already fired and the wait returns at once.
               Action stopAction = delegate
                                   {
                                      dispatcherTimer.Stop();
                                      dispatcherTrigger.Fire();
                                   };
               setStopAction(stopAction);
            }
            // Runs a nested dispatcher frame until Fire ends it; other dispatcher operations are
            // processed during the wait.
            dispatcherTrigger.WaitForTrigger();
         }
         else
         {
            // Without a stop action nothing can end the wait early, so a plain sleep is enough.
            if (setStopAction == null)
            {
               Thread.Sleep(sleepTime);
            }
            else
            {
               // stopLock guards the stopped flag shared between this thread and whichever thread
               // calls the stop action.
               object stopLock = new object();
               bool stopped = false;
               // Setting the flag and pulsing under the same lock as the check below means a stop
               // cannot fall between the flag check and Monitor.Wait and go unnoticed.
               Action stopAction = () =>
                                   {
                                      lock (stopLock)
                                      {
                                         stopped = true;
                                         Monitor.PulseAll(stopLock);
                                      }
                                   };
               // The stop action is handed out before this thread enters the wait. A stop sent in
               // that gap is recorded in the flag, so the wait is then skipped.
               setStopAction(stopAction);
               lock (stopLock)
               {
                  if (!stopped)
                  {
                     // Returns when pulsed by the stop action or after sleepTime, whichever comes
                     // first; the return value is not needed because either way the sleep is over.
                     Monitor.Wait(stopLock, sleepTime);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Schedules methodDelegate to run once on the dispatcher thread after sleepTime and returns
      /// at once, without giving back a handle to cancel it. Null and argument-count checks happen
      /// in the DispatcherWaitTimer constructor; for example an Action&lt;int, string&gt; given
      /// only one parameter fails there with a message naming the method and both counts.
      /// </summary>
      public static void InvokeDelayed(this Dispatcher dispatcher, TimeSpan sleepTime, Delegate methodDelegate,
                                       params object[] parameters)
      {
         new DispatcherWaitTimer(dispatcher, DispatcherPriority.Normal, sleepTime, methodDelegate, parameters);
      }

      /// <summary>
      /// Each typed overload checks its arguments and casts to Delegate, so the call binds to the
      /// params overload above instead of back to itself, with the typed parameters boxed into the
      /// array.
      /// </summary>
      public static void InvokeDelayed(this Dispatcher dispatcher, TimeSpan sleepTime, Action methodDelegate)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         dispatcher.InvokeDelayed(sleepTime, (Delegate) methodDelegate);
      }

      public static void InvokeDelayed<T1>(this Dispatcher dispatcher, TimeSpan sleepTime, Action<T1> methodDelegate,
                                           T1 param1)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         dispatcher.InvokeDelayed(sleepTime, (Delegate) methodDelegate, param1);
      }

      public static void InvokeDelayed<T1, T2>(this Dispatcher dispatcher, TimeSpan sleepTime,
                                               Action<T1, T2> methodDelegate, T1 param1, T2 param2)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         dispatcher.InvokeDelayed(sleepTime, (Delegate) methodDelegate, param1, param2);
      }

      public static void InvokeDelayed<T1, T2, T3>(this Dispatcher dispatcher, TimeSpan sleepTime,
                                                   Action<T1, T2, T3> methodDelegate, T1 param1, T2 param2, T3 param3)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         dispatcher.InvokeDelayed(sleepTime, (Delegate) methodDelegate, param1, param2, param3);
      }

      public static void InvokeDelayed<T1, T2, T3, T4>(this Dispatcher dispatcher, TimeSpan sleepTime,
                                                       Action<T1, T2, T3, T4> methodDelegate, T1 param1, T2 param2,
                                                       T3 param3, T4 param4)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         dispatcher.InvokeDelayed(sleepTime, (Delegate) methodDelegate, param1, param2, param3, param4);
      }

      public static void InvokeDelayed<T1, T2, T3, T4, T5>(this Dispatcher dispatcher, TimeSpan sleepTime,
                                                           Action<T1, T2, T3, T4, T5> methodDelegate, T1 param1,
                                                           T2 param2, T3 param3, T4 param4, T5 param5)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         dispatcher.InvokeDelayed(sleepTime, (Delegate) methodDelegate, param1, param2, param3, param4, param5);
      }

      /// <summary>
      /// Runs methodDelegate synchronously on the dispatcher thread only when the caller is on
      /// another thread, and then returns true with its result. On the dispatcher thread, or when
      /// no dispatcher is given and Application.Current is null, it returns false and sets result
      /// to default without running the delegate, so the caller runs it directly. Example: from a
      /// worker thread with a Func&lt;int&gt; returning 7, result is 7 and true is returned; from
      /// the UI thread, result is 0 and false is returned.
      /// </summary>
      public static bool InvokeIfNeeded<TResult>(this Dispatcher dispatcher, Delegate methodDelegate, out TResult result,
                                                 params object[] parameters)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         // A null dispatcher falls back to the application's dispatcher, if an application exists.
         if (dispatcher == null)
         {
            if (Application.Current != null)
            {
               dispatcher = Application.Current.Dispatcher;
            }
         }
         if (dispatcher != null && !dispatcher.CheckAccess())
         {
            try
            {
               // Dispatcher.Invoke returns object, so the value is cast back to TResult.
               result = (TResult)dispatcher.Invoke(methodDelegate, parameters);
               return true;
            }
            catch (TargetInvocationException e)
            {
               // Unwraps the TargetInvocationException so the caller sees the exception the
               // delegate itself threw.
               throw e.InnerException;
            }
         }
         result = default;
         return false;
      }

      /// <summary>
      /// The Action overloads pass object as TResult and discard the result; only the returned flag
      /// matters to their callers.
      /// </summary>
      public static bool InvokeIfNeeded(this Dispatcher dispatcher, Action methodDelegate)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         object result;
         return dispatcher.InvokeIfNeeded<object>(methodDelegate, out result);
      }

      public static bool InvokeIfNeeded<T1>(this Dispatcher dispatcher, Action<T1> methodDelegate, T1 param1)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         object result;
         return dispatcher.InvokeIfNeeded<object>(methodDelegate, out result, param1);
      }

      public static bool InvokeIfNeeded<T1, T2>(this Dispatcher dispatcher, Action<T1, T2> methodDelegate, T1 param1,
                                                T2 param2)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         object result;
         return dispatcher.InvokeIfNeeded<object>(methodDelegate, out result, param1, param2);
      }

      public static bool InvokeIfNeeded<T1, T2, T3>(this Dispatcher dispatcher, Action<T1, T2, T3> methodDelegate,
                                                    T1 param1, T2 param2, T3 param3)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         object result;
         return dispatcher.InvokeIfNeeded<object>(methodDelegate, out result, param1, param2, param3);
      }

      public static bool InvokeIfNeeded<T1, T2, T3, T4>(this Dispatcher dispatcher,
                                                        Action<T1, T2, T3, T4> methodDelegate, T1 param1, T2 param2,
                                                        T3 param3, T4 param4)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         object result;
         return dispatcher.InvokeIfNeeded<object>(methodDelegate, out result, param1, param2, param3, param4);
      }

      public static bool InvokeIfNeeded<T1, T2, T3, T4, T5>(this Dispatcher dispatcher,
                                                            Action<T1, T2, T3, T4, T5> methodDelegate, T1 param1,
                                                            T2 param2, T3 param3, T4 param4, T5 param5)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         object result;
         return dispatcher.InvokeIfNeeded<object>(methodDelegate, out result, param1, param2, param3, param4, param5);
      }

      public static bool InvokeIfNeeded<TResult>(this Dispatcher dispatcher, Func<TResult> methodDelegate,
                                                 out TResult result)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         // The Func overloads cast to Delegate so the call reaches the core overload, with TResult
         // inferred from the out argument.
         return InvokeIfNeeded(dispatcher, (Delegate) methodDelegate, out result);
      }

      public static bool InvokeIfNeeded<T1, TResult>(this Dispatcher dispatcher, Func<T1, TResult> methodDelegate,
                                                     out TResult result, T1 param1)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return InvokeIfNeeded(dispatcher, (Delegate) methodDelegate, out result, param1);
      }

      public static bool InvokeIfNeeded<T1, T2, TResult>(this Dispatcher dispatcher,
                                                         Func<T1, T2, TResult> methodDelegate, out TResult result,
                                                         T1 param1, T2 param2)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return InvokeIfNeeded(dispatcher, (Delegate) methodDelegate, out result, param1, param2);
      }

      public static bool InvokeIfNeeded<T1, T2, T3, TResult>(this Dispatcher dispatcher,
                                                             Func<T1, T2, T3, TResult> methodDelegate, out TResult result,
                                                             T1 param1, T2 param2, T3 param3)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return InvokeIfNeeded(dispatcher, (Delegate) methodDelegate, out result, param1, param2, param3);
      }

      public static bool InvokeIfNeeded<T1, T2, T3, T4, TResult>(this Dispatcher dispatcher,
                                                                 Func<T1, T2, T3, T4, TResult> methodDelegate,
                                                                 out TResult result, T1 param1, T2 param2, T3 param3,
                                                                 T4 param4)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return InvokeIfNeeded(dispatcher, (Delegate) methodDelegate, out result, param1, param2, param3, param4);
      }

      public static bool InvokeIfNeeded<T1, T2, T3, T4, T5, TResult>(this Dispatcher dispatcher,
                                                                     Func<T1, T2, T3, T4, T5, TResult> methodDelegate,
                                                                     out TResult result, T1 param1, T2 param2, T3 param3,
                                                                     T4 param4, T5 param5)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return InvokeIfNeeded(dispatcher, (Delegate) methodDelegate, out result, param1, param2, param3, param4,
                               param5);
      }

      public static bool InvokeIfNeeded<T1, T2, T3, T4, T5, T6, TResult>(this Dispatcher dispatcher,
                                                                         Func<T1, T2, T3, T4, T5, T6, TResult>
                                                                            methodDelegate, out TResult result,
                                                                         T1 param1, T2 param2, T3 param3, T4 param4,
                                                                         T5 param5, T6 param6)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return dispatcher.InvokeIfNeeded((Delegate) methodDelegate, out result, param1, param2, param3, param4, param5,
                                          param6);
      }

      public static bool InvokeIfNeeded<T1, T2, T3, T4, T5, T6, T7, TResult>(this Dispatcher dispatcher,
                                                                             Func<T1, T2, T3, T4, T5, T6, T7, TResult>
                                                                                methodDelegate, out TResult result,
                                                                             T1 param1, T2 param2, T3 param3, T4 param4,
                                                                             T5 param5, T6 param6, T7 param7)
      {
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return dispatcher.InvokeIfNeeded((Delegate) methodDelegate, out result, param1, param2, param3, param4, param5,
                                          param6, param7);
      }

      /// <summary>
      /// Binds to the dispatcher's own Invoke(Delegate, params object[]) instance method, since C#
      /// prefers instance methods over these extensions. Unlike InvokeIfNeeded, it needs a non-null
      /// dispatcher and goes through Invoke even when already on the dispatcher thread.
      /// </summary>
      public static void Invoke<T1>(this Dispatcher dispatcher, Action<T1> methodDelegate, T1 param1)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         dispatcher.Invoke(methodDelegate, param1);
      }

      public static void Invoke<T1, T2>(this Dispatcher dispatcher, Action<T1, T2> methodDelegate, T1 param1, T2 param2)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         dispatcher.Invoke(methodDelegate, param1, param2);
      }

      public static void Invoke<T1, T2, T3>(this Dispatcher dispatcher, Action<T1, T2, T3> methodDelegate, T1 param1,
                                            T2 param2, T3 param3)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         dispatcher.Invoke(methodDelegate, param1, param2, param3);
      }

      public static void Invoke<T1, T2, T3, T4>(this Dispatcher dispatcher, Action<T1, T2, T3, T4> methodDelegate,
                                                T1 param1, T2 param2, T3 param3, T4 param4)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         dispatcher.Invoke(methodDelegate, param1, param2, param3, param4);
      }

      public static void Invoke<T1, T2, T3, T4, T5>(this Dispatcher dispatcher, Action<T1, T2, T3, T4, T5> methodDelegate,
                                                    T1 param1, T2 param2, T3 param3, T4 param4, T5 param5)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         dispatcher.Invoke(methodDelegate, param1, param2, param3, param4, param5);
      }

      /// <summary>
      /// Forwards to the dispatcher's generic Invoke, which already returns TResult, so no cast is
      /// needed here.
      /// </summary>
      public static TResult Invoke<TResult>(this Dispatcher dispatcher, Func<TResult> methodDelegate)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return dispatcher.Invoke(methodDelegate);
      }

      /// <summary>
      /// The untyped Invoke returns object, which is cast back to TResult.
      /// </summary>
      public static TResult InvokeFunc<T1, TResult>(this Dispatcher dispatcher, Func<T1, TResult> methodDelegate,
                                                    T1 param1)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return (TResult)dispatcher.Invoke(methodDelegate, param1);
      }

      public static TResult InvokeFunc<T1, T2, TResult>(this Dispatcher dispatcher,
                                                        Func<T1, T2, TResult> methodDelegate, T1 param1, T2 param2)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return (TResult)dispatcher.Invoke(methodDelegate, param1, param2);
      }

      public static TResult InvokeFunc<T1, T2, T3, TResult>(this Dispatcher dispatcher,
                                                            Func<T1, T2, T3, TResult> methodDelegate, T1 param1, T2 param2,
                                                            T3 param3)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return (TResult)dispatcher.Invoke(methodDelegate, param1, param2, param3);
      }

      public static TResult InvokeFunc<T1, T2, T3, T4, TResult>(this Dispatcher dispatcher,
                                                                Func<T1, T2, T3, T4, TResult> methodDelegate, T1 param1,
                                                                T2 param2, T3 param3, T4 param4)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return (TResult)dispatcher.Invoke(methodDelegate, param1, param2, param3, param4);
      }

      public static TResult InvokeFunc<T1, T2, T3, T4, T5, TResult>(this Dispatcher dispatcher,
                                                                    Func<T1, T2, T3, T4, T5, TResult> methodDelegate,
                                                                    T1 param1, T2 param2, T3 param3, T4 param4, T5 param5)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
         return (TResult)dispatcher.Invoke(methodDelegate, param1, param2, param3, param4, param5);
      }

      /// <summary>
      /// One-shot delayed call: a DispatcherTimer on the given dispatcher runs the stored delegate
      /// with the stored parameters at its first tick. The timer starts in the constructor, so
      /// creating an instance is enough to schedule the call; Stop cancels it if it has not ticked
      /// yet.
      /// </summary>
      private sealed class DispatcherWaitTimer
      {
         private readonly DispatcherTimer timer;
         private readonly Delegate methodDelegate;
         private readonly object[] parameters;

         public DispatcherWaitTimer(Dispatcher dispatcher, DispatcherPriority priority, TimeSpan sleepTime,
                                    Delegate methodDelegate, params object[] parameters)
         {
            ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
            ArgumentChecker.CheckNotNull(methodDelegate, nameof(methodDelegate));
            ArgumentChecker.CheckNotNull(parameters, nameof(parameters));
            // Compares the delegate's declared parameters with the supplied array, so a count
            // mismatch is reported when scheduling rather than when the timer ticks.
            ParameterInfo[] methodParameters = methodDelegate.Method.GetParameters();
            ArgumentChecker.CheckTrue(methodParameters.Length == parameters.Length,
                                      "Method {0} expects {1} parameters, but {2} were given: {3}",
                                      new object[]
                                      {
                                         methodDelegate.Method.Name, methodParameters.Length, parameters.Length,
                                         ArrayExtension.ToString(parameters, ", ", null, null)
                                      });
            this.methodDelegate = methodDelegate;
            this.parameters = parameters;
            timer = new DispatcherTimer(sleepTime, priority, OnTimerTick, dispatcher);
            timer.Start();
         }

         /// <summary>
         /// Stopping before invoking makes the timer tick only once, even if the delegate throws.
         /// DynamicInvoke wraps any exception from the delegate in a TargetInvocationException.
         /// </summary>
         private void OnTimerTick(object sender, EventArgs e)
         {
            timer.Stop();
            methodDelegate.DynamicInvoke(parameters);
         }

         /// <summary>
         /// Has no effect on a call that already ran, since the timer is already stopped at the
         /// tick.
         /// </summary>
         public void Stop()
         {
            timer.Stop();
         }
      }
   }
}
