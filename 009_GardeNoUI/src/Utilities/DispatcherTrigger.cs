using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

using GardeNo.Utilities;

namespace GardeNo.UI.Utilities
{
   /// <summary>
   /// Stellt einen Trigger zur Synchronisation mit einem Dispatcher dar.
   /// </summary>
   public class DispatcherTrigger : DispatcherTrigger<object>
   {
      /// <summary>
      /// Erstellt einen <see cref="DispatcherTrigger"/> für den <see cref="Application.Current"/>-Dispatcher.
      /// </summary>
      public DispatcherTrigger()
      {
      }

      /// <summary>
      /// Erstellt einen <see cref="DispatcherTrigger"/> für den übergebenen Dispatcher.
      /// </summary>
      /// <param name="dispatcher">Dispatcher.</param>
      public DispatcherTrigger(Dispatcher dispatcher)
         : base(dispatcher)
      {
      }
   }

   /// <summary>
   /// Stellt einen Trigger mit Rückgabewert dar zur Synchronisation mit einem Dispatcher.
   /// </summary>
   /// <typeparam name="TResult">Typ des Rückgabewertes.</typeparam>
   public class DispatcherTrigger<TResult> : ITrigger<TResult>
   {
      /// <summary>
      /// Guards result, frame and waitingThreads. The same object serves as the monitor that
      /// off-thread waiters sleep on.
      /// </summary>
      private readonly object triggerLock = new object();
      private readonly List<Thread> waitingThreads = new List<Thread>();
      /// <summary>
      /// null means not fired and not yet waited on. A frame whose Continue is false means the
      /// trigger has fired.
      /// </summary>
      private DispatcherFrame frame;
      private TResult result;

      /// <summary>
      /// Erstellt einen <see cref="DispatcherTrigger"/> für den <see cref="Application.Current"/>-Dispatcher.
      /// </summary>
      public DispatcherTrigger()
         : this(Application.Current.Dispatcher)
      {
      }

      /// <summary>
      /// Erstellt einen <see cref="DispatcherTrigger"/> für den übergebenen Dispatcher.
      /// </summary>
      /// <param name="dispatcher">Dispatcher.</param>
      public DispatcherTrigger(Dispatcher dispatcher)
      {
         ArgumentChecker.CheckNotNull(dispatcher, nameof(dispatcher));
         Dispatcher = dispatcher;
         Reset();
      }

      /// <summary>
      /// Static fields in a generic class exist separately for each TResult, so this stack only
      /// holds triggers of the same result type.
      /// </summary>
      private static readonly object currentDispatcherTriggerLock = new object();
      private static readonly IList<DispatcherTrigger<TResult>> dispatcherTriggers = new List<DispatcherTrigger<TResult>>();
      public static DispatcherTrigger<TResult> CurrentDispatcherTrigger
      {
         // The most recently pushed wait that is still active, or null when none is. The read is
         // not taken under currentDispatcherTriggerLock.
         get { return dispatcherTriggers.LastOrDefault(); }
      }

      /// <summary>
      /// Anzahl der wartenden Threads.
      /// </summary>
      public int WaitCount
      {
         get
         {
            lock (triggerLock)
            {
               return waitingThreads.Count;
            }
         }
      }

      public Thread[] WaitingThreads
      {
         get
         {
            lock (triggerLock)
            {
               return waitingThreads.ToArray();
            }
         }
      }

      public Dispatcher Dispatcher
      {
         get;
      }

      /// <summary>
      /// <para>
      /// Setzt den Trigger auf den Ausgangszustand zurück.
      /// </para>
      /// <para>
      /// Die Methode muss manuell vom Benutzer aufgerufen werden.
      /// Wenn der Trigger bereits ausgelöst wurde (<see cref="IsTriggered" /> == true),
      /// dann kehrt der Aufrufer einer <see cref="WaitForTrigger" />-Methode direkt
      /// mit dem letzten Rückgabewert <see cref="Result"/> zurück.
      /// Ohne Reset() wird der Aufrufer einer <see cref="WaitForTrigger" />-Methode also gar nicht
      /// blockiert, wenn zuvor <see cref="Fire" /> aufgerufen wurde!
      /// </para>
      /// </summary>
      public void Reset()
      {
         lock (triggerLock)
         {
            this.result = default(TResult);
            frame = null;
         }
      }

      /// <summary>
      /// Ergebnis, welches der letzte Aufruf von <see cref="Fire" /> an die wartenden Threads zurückgegeben hat.
      /// </summary>
      public TResult Result
      {
         get
         {
            lock (triggerLock)
            {
               return result;
            }
         }
      }

      /// <summary>
      /// Zeigt an, ob der Trigger durch Aufruf von <see cref="Fire" /> ausgelöst wurde.
      /// </summary>
      /// <remarks>
      /// Nachdem <see cref="Fire" /> aufgerufen wurde,
      /// liefert diese Eigenschaft automatisch den Wert <value>true</value>,
      /// bis die Methode <see cref="Reset" /> explizit aufgerufen wird.
      /// </remarks>
      public bool IsTriggered
      {
         get
         {
            lock (triggerLock)
            {
               // A frame created by WaitForTrigger still has Continue set to true until Fire runs.
               return frame != null && !frame.Continue;
            }
         }
      }

      /// <summary>
      /// Blockiert den aufrufenden Thread solange, bis <see cref="Fire()" /> aufgerufen wird.
      /// </summary>
      /// <param name="reset">
      /// <para>
      /// <value>false</value> - (Standard) blockiert, wenn <see cref="IsTriggered" /> == true und mit <see cref="Reset" /> zurückgesetzt wird.<br />
      /// <value>true</value> - ruft automatisch <see cref="Reset" /> auf und blockiert daher immer.<br />
      /// </para>
      /// </param>
      /// <returns>Rückgabewert, welchen Fire() als Parameter übergeben bekommt.</returns>
      public TResult WaitForTrigger(bool reset = false)
      {
         if (reset)
         {
            Reset();
         }

         // On the dispatcher thread, waiting pumps a nested message loop so the UI stays
         // responsive. Fire must therefore come from a message handled in that loop or from
         // another thread.
         if (Dispatcher.CheckAccess())
         {
            // The frame creation checks IsTriggered again under the lock, so a Fire arriving after
            // the first check is not overwritten by the new frame.
            if (!IsTriggered)
            {
               lock (triggerLock)
               {
                  if (!IsTriggered)
                  {
                     frame = new DispatcherFrame();
                  }
                  waitingThreads.Add(Thread.CurrentThread);
               }

               lock (currentDispatcherTriggerLock)
               {
                  dispatcherTriggers.Add(this);
               }

               try
               {
                  // Returns when Fire sets Continue to false, or when the dispatcher shuts down;
                  // in the second case Result may still be the default value.
                  Dispatcher.PushFrame(frame);
               }
               finally
               {
                  lock (currentDispatcherTriggerLock)
                  {
                     dispatcherTriggers.Remove(this);
                  }

                  lock (triggerLock)
                  {
                     waitingThreads.Remove(Thread.CurrentThread);
                  }
               }
            }
            // Returns at once with the stored Result when the trigger had already fired and Reset
            // was not called.
            return Result;
         }
         lock (triggerLock)
         {
            waitingThreads.Add(Thread.CurrentThread);

            try
            {
               // The loop guards against spurious wakeups and against PulseAll calls aimed at
               // other waiters. It reads IsTriggered again while still holding the lock.
               while (!IsTriggered)
               {
                  Monitor.Wait(triggerLock);
               }
               return Result;
            }
            finally
            {
               waitingThreads.Remove(Thread.CurrentThread);
            }
         }
      }

      /// <summary>
      /// Like <see cref="WaitForTrigger(bool)" />, but waits at most <paramref name="timeout" />.
      /// </summary>
      /// <returns>true when the trigger fired within the timeout; the value is then in <see cref="Result" />.</returns>
      public bool WaitForTrigger(bool reset, TimeSpan timeout)
      {
         if (reset)
         {
            Reset();
         }
         if (Dispatcher.CheckAccess())
         {
            if (IsTriggered) return true;
            // As in WaitForTrigger(bool) a nested loop keeps the UI alive. It ends when the timer runs out, or when a
            // pool thread waiting for Fire posts its end.
            DispatcherFrame waitFrame = new DispatcherFrame();
            DispatcherTimer timer = new DispatcherTimer(timeout, DispatcherPriority.Send, (s, e) => waitFrame.Continue = false, Dispatcher);
            ThreadPool.QueueUserWorkItem(_ =>
            {
               WaitOffDispatcher(timeout);
               Dispatcher.BeginInvoke(new Action(() => waitFrame.Continue = false));
            });
            try
            {
               Dispatcher.PushFrame(waitFrame);
            }
            finally
            {
               timer.Stop();
            }
            return IsTriggered;
         }
         return WaitOffDispatcher(timeout);
      }

      private bool WaitOffDispatcher(TimeSpan timeout)
      {
         DateTime end = DateTime.UtcNow + timeout;
         lock (triggerLock)
         {
            waitingThreads.Add(Thread.CurrentThread);
            try
            {
               while (!IsTriggered)
               {
                  TimeSpan left = end - DateTime.UtcNow;
                  if (left <= TimeSpan.Zero || !Monitor.Wait(triggerLock, left))
                  {
                     return IsTriggered;
                  }
               }
               return true;
            }
            finally
            {
               waitingThreads.Remove(Thread.CurrentThread);
            }
         }
      }

      /// <summary>
      /// Löst den Trigger aus.
      /// </summary>
      /// <param name="result">
      /// Rückgabewert, wird an die wartenden Threads als Rückgabewert von <see cref="WaitForTrigger()" /> zurückgegeben.
      /// </param>
      public void Fire(TResult result = default)
      {
         // Creating a frame when none exists records a Fire that happens before any wait, so a
         // later WaitForTrigger without reset returns immediately.
         lock (triggerLock)
         {
            this.result = result;
            if (frame == null)
            {
               frame = new DispatcherFrame();
            }
            // Setting Continue to false ends the nested loop on the dispatcher thread, and
            // PulseAll wakes the blocked threads; one Fire releases both kinds of waiter.
            frame.Continue = false;
            Monitor.PulseAll(triggerLock);
         }
      }
   }
}
