using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Threading
{
    /// <summary>Extension that adds the capability to differentiate threads from parent and child threads</summary>
    public static class ThreadExtension
    {
        /// <summary>
        /// One lock guards the cache for all threads. It is taken again inside nested calls, which
        /// works because Monitor locks are re-entrant for the thread that holds them.
        /// </summary>
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Keyed by ManagedThreadId. Ids can be reused after a thread dies, so an entry counts as
        /// valid only while its weakly held thread is still alive.
        /// </summary>
        private static readonly Dictionary<int, DataPerThread> cache = new Dictionary<int, DataPerThread>();

        /// <summary>
        /// Returns the entry for the id only while its thread is alive. A dead entry is removed
        /// here, so a reused id never inherits a stale parent or run delegate. It returns null when
        /// nothing is cached.
        /// </summary>
        private static DataPerThread GetDataPerThread(int managedThreadId)
        {
            lock (syncRoot)
            {
                DataPerThread dataPerThread;
                if (cache.TryGetValue(managedThreadId, out dataPerThread))
                {
                    if (dataPerThread.Thread.IsAlive)
                        return dataPerThread;
                    cache.Remove(managedThreadId);
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the entry for the thread, creating it if needed. A new entry starts with
        /// ParentManagedId -1, so it has no parent.
        /// </summary>
        private static DataPerThread GetDataPerThread(Thread thread)
        {
            ArgumentChecker.CheckNotNull(thread, "thread");
            lock (syncRoot)
            {
                DataPerThread dataPerThread = GetDataPerThread(thread.ManagedThreadId);
                if (dataPerThread == null)
                {
                    dataPerThread = new DataPerThread(thread);
                    // Clears any leftover slot for this id before Add. Dictionary.Add throws on a
                    // duplicate key.
                    cache.Remove(thread.ManagedThreadId);
                    cache.Add(thread.ManagedThreadId, dataPerThread);
                }
                return dataPerThread;
            }
        }

        /// <summary>
        /// Called from ThreadRunner.Run when a worker finishes. This removes the worker's entry
        /// even though its Thread object may still be reachable.
        /// </summary>
        internal static void RemoveThreadFromCache(int threadManagedId)
        {
            lock (syncRoot)
            {
                cache.Remove(threadManagedId);
            }
        }

        /// <summary>
        /// Removes every entry whose thread has died. Values are copied with ToArray first, because
        /// removing during enumeration would throw.
        /// </summary>
        private static void ClearCache()
        {
            lock (syncRoot)
            {
                foreach (DataPerThread dataPerThread in cache.Values.ToArray())
                    if (!dataPerThread.Thread.IsAlive)
                        RemoveThreadFromCache(dataPerThread.ThreadManagedId);
            }
        }

        /// <summary>Set the parent thread of a thread</summary>
        /// <param name="thread">The thread</param>
        /// <param name="parent">The parent thread. If null it will be cleared.</param>
        public static void SetParent(this Thread thread, Thread parent)
        {
            ArgumentChecker.CheckNotNull(thread, "thread");

            // The whole update runs under the lock. Otherwise another thread could drop the parent
            // entry between registering it and linking the child to it.
            lock (syncRoot)
            {
                if (parent == null)
                    thread.ClearParent();
                else
                {
                    // Registers the parent so that GetParent and GetThreadRunDelegate can later
                    // walk up to it. If it were not registered, the chain would stop at the child.
                    GetDataPerThread(parent);
                    GetDataPerThread(thread).ParentManagedId = parent.ManagedThreadId;
                }
                // Each SetParent or ClearParent also sweeps dead threads. Without this, the cache
                // would grow with every finished thread that never ran through ThreadRunner.
                ClearCache();
            }
        }

        /// <summary>Clear the parent thread of a thread</summary>
        /// <param name="thread">The thread</param>
        public static void ClearParent(this Thread thread)
        {
            ArgumentChecker.CheckNotNull(thread, "thread");
            lock (syncRoot)
            {
                DataPerThread dataPerThread = GetDataPerThread(thread.ManagedThreadId);
                if (dataPerThread != null)
                    dataPerThread.ParentManagedId = 0;
                ClearCache();
            }
        }

        /// <summary>Get the parent thread of a thread</summary>
        /// <param name="thread">The thread</param>
        /// <returns>the parent thread, <c>null</c> if no parent is defined or the parent thread is no longer alive</returns>
        public static Thread GetParent(this Thread thread)
        {
            ArgumentChecker.CheckNotNull(thread, "thread");
            lock (syncRoot)
            {
                DataPerThread dataPerThread = GetDataPerThread(thread.ManagedThreadId);
                if (dataPerThread != null)
                {
                    // The parent lookup drops a parent entry whose thread has died, so a dead
                    // parent gives null rather than a stale Thread.
                    dataPerThread = GetDataPerThread(dataPerThread.ParentManagedId);
                    if (dataPerThread != null)
                        return dataPerThread.RunningThread;
                }
                return null;
            }
        }

        /// <summary>Creates a sub thread of <param name="thread">thread</param> and starts it. Also sets the parent of the created thread.</summary>
        /// <typeparam name="T1">First method parameter type</typeparam>
        /// <typeparam name="T2">Second method parameter type</typeparam>
        /// <typeparam name="T3">Third method parameter type</typeparam>
        /// <typeparam name="T4">Fourth method parameter type</typeparam>
        /// <typeparam name="T5">Fifth method parameter type</typeparam>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="param1">First parameter to be passed forn the runMethod</param>
        /// <param name="param2">Second parameter to be passed forn the runMethod</param>
        /// <param name="param3">Third parameter to be passed forn the runMethod</param>
        /// <param name="param4">Fourth parameter to be passed forn the runMethod</param>
        /// <param name="param5">Fifth parameter to be passed forn the runMethod</param>
        /// <returns>The subthread</returns>
        public static Thread StartSubThread<T1, T2, T3, T4, T5>(this Thread thread, Action<T1, T2, T3, T4, T5> runMethod,
                                                                T1 param1, T2 param2, T3 param3, T4 param4, T5 param5)
        {
            // Every typed overload packs its arguments into an object[] in parameter order. That
            // order must match the delegate's signature, because DynamicInvoke binds them by
            // position.
            return StartSubThread(thread, (string)null, new Action<T1, T2, T3, T4, T5>(runMethod.Invoke), new object[] { param1, param2, param3, param4, param5 });
        }

        /// <summary>Creates a sub thread of <param name="thread">thread</param> and starts it. Also sets the parent of the created thread.</summary>
        /// <typeparam name="T1">First method parameter type</typeparam>
        /// <typeparam name="T2">Second method parameter type</typeparam>
        /// <typeparam name="T3">Third method parameter type</typeparam>
        /// <typeparam name="T4">Fourth method parameter type</typeparam>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="param1">First parameter to be passed forn the runMethod</param>
        /// <param name="param2">Second parameter to be passed forn the runMethod</param>
        /// <param name="param3">Third parameter to be passed forn the runMethod</param>
        /// <param name="param4">Fourth parameter to be passed forn the runMethod</param>
        /// <returns>The subthread</returns>
        public static Thread StartSubThread<T1, T2, T3, T4>(this Thread thread, Action<T1, T2, T3, T4> runMethod, T1 param1, T2 param2, T3 param3, T4 param4)
        {
            return StartSubThread(thread, (string)null, new Action<T1, T2, T3, T4>(runMethod.Invoke), new object[] { param1, param2, param3, param4 });
        }

        /// <summary>Creates a sub thread of <param name="thread">thread</param> and starts it. Also sets the parent of the created thread.</summary>
        /// <typeparam name="T1">First method parameter type</typeparam>
        /// <typeparam name="T2">Second method parameter type</typeparam>
        /// <typeparam name="T3">Third method parameter type</typeparam>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="param1">First parameter to be passed forn the runMethod</param>
        /// <param name="param2">Second parameter to be passed forn the runMethod</param>
        /// <param name="param3">Third parameter to be passed forn the runMethod</param>
        /// <returns>The subthread</returns>
        public static Thread StartSubThread<T1, T2, T3>(this Thread thread, Action<T1, T2, T3> runMethod, T1 param1, T2 param2, T3 param3)
        {
            return StartSubThread(thread, (string)null, new Action<T1, T2, T3>(runMethod.Invoke), new object[] { param1, param2, param3 });
        }

        /// <summary>Creates a sub thread of <param name="thread">thread</param> and starts it. Also sets the parent of the created thread.</summary>
        /// <typeparam name="T1">First method parameter type</typeparam>
        /// <typeparam name="T2">Second method parameter type</typeparam>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="param1">First parameter to be passed forn the runMethod</param>
        /// <param name="param2">Second parameter to be passed forn the runMethod</param>
        /// <returns>The subthread</returns>
        public static Thread StartSubThread<T1, T2>(this Thread thread, Action<T1, T2> runMethod, T1 param1, T2 param2)
        {
            return StartSubThread(thread, (string)null, new Action<T1, T2>(runMethod.Invoke), new object[] { param1, param2 });
        }

        /// <summary>Creates a sub thread of <param name="thread">thread</param> and starts it. Also sets the parent of the created thread.</summary>
        /// <typeparam name="T">Method parameter type</typeparam>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="param">Parameter to be passed forn the runMethod</param>
        public static Thread StartSubThread<T>(this Thread thread, Action<T> runMethod, T param)
        {
            return StartSubThread(thread, (string)null, new Action<T>(runMethod.Invoke), new object[] { param });
        }

        /// <summary>Creates a sub thread of <paramref name="thread"/> and starts it. Also sets the parent of the created thread.</summary>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <returns>The subthread</returns>
        public static Thread StartSubThread(this Thread thread, Action runMethod)
        {
            // An empty array, not null, so DynamicInvoke is called with zero arguments for a
            // parameterless Action.
            return StartSubThread(thread, (string)null, new Action(runMethod.Invoke), new object[0]);
        }

        /// <summary>Creates a sub thread of <paramref name="thread"/> with a given name and starts it. Also sets the parent of the created thread.</summary>
        /// <typeparam name="T1">First method parameter type</typeparam>
        /// <typeparam name="T2">Second method parameter type</typeparam>
        /// <typeparam name="T3">Third method parameter type</typeparam>
        /// <typeparam name="T4">Fourth method parameter type</typeparam>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="name">Name of the sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="param1">First parameter to be passed forn the runMethod</param>
        /// <param name="param2">Second parameter to be passed forn the runMethod</param>
        /// <param name="param3">Third parameter to be passed forn the runMethod</param>
        /// <param name="param4">Fourth parameter to be passed forn the runMethod</param>
        /// <returns>The subthread</returns>
        public static Thread StartSubThread<T1, T2, T3, T4>(this Thread thread, string name, Action<T1, T2, T3, T4> runMethod, T1 param1, T2 param2, T3 param3, T4 param4)
        {
            return StartSubThread(thread, name, new Action<T1, T2, T3, T4>(runMethod.Invoke), new object[] { param1, param2, param3, param4 });
        }

        /// <summary>Creates a sub thread of <paramref name="thread"/> with a given name and starts it. Also sets the parent of the created thread.</summary>
        /// <typeparam name="T1">First method parameter type</typeparam>
        /// <typeparam name="T2">Second method parameter type</typeparam>
        /// <typeparam name="T3">Third method parameter type</typeparam>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="name">Name of the sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="param1">First parameter to be passed forn the runMethod</param>
        /// <param name="param2">Second parameter to be passed forn the runMethod</param>
        /// <param name="param3">Third parameter to be passed forn the runMethod</param>
        /// <returns>The subthread</returns>
        public static Thread StartSubThread<T1, T2, T3>(this Thread thread, string name, Action<T1, T2, T3> runMethod, T1 param1,
                                                        T2 param2, T3 param3)
        {
            return StartSubThread(thread, name, new Action<T1, T2, T3>(runMethod.Invoke), new object[] { param1, param2, param3 });
        }

        /// <summary>Creates a sub thread of <paramref name="thread"/> with a given name and starts it. Also sets the parent of the created thread.</summary>
        /// <typeparam name="T1">First method parameter type</typeparam>
        /// <typeparam name="T2">Second method parameter type</typeparam>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="name">Name of the sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="param1">First parameter to be passed forn the runMethod</param>
        /// <param name="param2">Second parameter to be passed forn the runMethod</param>
        /// <returns>The subthread</returns>
        public static Thread StartSubThread<T1, T2>(this Thread thread, string name, Action<T1, T2> runMethod, T1 param1, T2 param2)
        {
            return StartSubThread(thread, name, new Action<T1, T2>(runMethod.Invoke), new object[] { param1, param2 });
        }

        /// <summary>Creates a sub thread of <paramref name="thread"/> with a given name and starts it. Also sets the parent of the created thread.</summary>
        /// <typeparam name="T">Method parameter type</typeparam>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="name">Name of the sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="param">Parameters to be passed forn the runMethod</param>
        /// <returns>The subthread</returns>
        public static Thread StartSubThread<T>(this Thread thread, string name, Action<T> runMethod, T param)
        {
            return StartSubThread(thread, name, new Action<T>(runMethod.Invoke), new object[] { param });
        }

        /// <summary>Creates a sub thread of <paramref name="thread"/> with a given name and starts it. Also sets the parent of the created thread.</summary>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="name">Name of the sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <returns>The subthread</returns>
        public static Thread StartSubThread(this Thread thread, string name, Action runMethod)
        {
            return StartSubThread(thread, name, new Action(runMethod.Invoke), new object[0]);
        }

        /// <summary>Creates a sub thread of <paramref name="thread"/> and starts it. Also sets the parent of the created thread.</summary>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="parameters">Parameters to be passed forn the runMethod</param>
        /// <returns>The subthread</returns>
        public static Thread StartSubThread(this Thread thread, Delegate runMethod, params object[] parameters)
        {
            return StartSubThread(thread, (string)null, runMethod, parameters);
        }

        /// <summary>Creates a sub thread of <paramref name="thread"/> with a given name and starts it. Also sets the parent of the created thread.</summary>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="name">Name of the sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="parameters">Parameters to be passed forn the runMethod</param>
        /// <returns>The subthread</returns>
        public static Thread StartSubThread(this Thread thread, string name, Delegate runMethod, params object[] parameters)
        {
            ThreadRunner threadRunner;
            // The runner is discarded here. Callers that need Result must use the CreateSubThread
            // overload with the out parameter.
            Thread result = CreateSubThread(thread, out threadRunner, name, runMethod, parameters);
            result.Start();
            return result;
        }

        /// <summary>Creates a sub thread of <paramref name="thread"/> with a given name, but doesn't start it. Also sets the parent of the created thread.</summary>
        /// <typeparam name="T">Method parameter type</typeparam>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="name">Name of the sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="param">Parameters to be passed forn the runMethod</param>
        /// <returns>The subthread, the <b>Start()</b> method needs to be called afterwards.</returns>
        public static Thread CreateSubThread<T>(this Thread thread, string name, Action<T> runMethod, T param)
        {
            return CreateSubThread(thread, name, new Action<T>(runMethod.Invoke), new object[] { param });
        }

        /// <summary>Creates a sub thread of <paramref name="thread"/> with a given name, but doesn't start it. Also sets the parent of the created thread.</summary>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="name">Name of the sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="parameters">Parameters to be passed forn the runMethod</param>
        /// <returns>The subthread, the <b>Start()</b> method needs to be called afterwards.</returns>
        public static Thread CreateSubThread(this Thread thread, string name, Delegate runMethod, params object[] parameters)
        {
            ThreadRunner threadRunner;
            return CreateSubThread(thread, out threadRunner, name, runMethod, parameters);
        }

        /// <summary>Creates a sub thread of <paramref name="thread"/> with a given name, but doesn't start it. Also sets the parent of the created thread.</summary>
        /// <param name="thread">Thread that is the creator of the new sub thread</param>
        /// <param name="threadRunner">The object with wich the thread is started</param>
        /// <param name="name">Name of the sub thread</param>
        /// <param name="runMethod">Method that is to be invoked in the sub thread</param>
        /// <param name="parameters">Parameters to be passed forn the runMethod</param>
        /// <returns>The subthread, the <b>Start()</b> method needs to be called afterwards.</returns>
        public static Thread CreateSubThread(this Thread thread, out ThreadRunner threadRunner, string name,
                                             Delegate runMethod, params object[] parameters)
        {
            ArgumentChecker.CheckNotNull(thread, "thread");
            // The run delegate is picked from the creator's ancestry now, at creation time. A
            // delegate set on an ancestor later does not affect threads already created.
            threadRunner = new ThreadRunner(runMethod, parameters) { RunThreadDelegate = GetThreadRunDelegate(thread) };
            Thread result = new Thread(threadRunner.Run);
            // A null or blank name leaves the thread's default name unchanged.
            if (!string.IsNullOrWhiteSpace(name))
                result.Name = name;
            // The parent link is set before Start, so the child can already see its parent in
            // GetParent from its first instruction.
            result.SetParent(thread);
            return result;
        }

        /// <summary>
        /// Walks from the thread up its parent chain and returns the first RunDelegate found. depth
        /// counts the levels: 1 is the creator itself. For example, if the delegate sits on the
        /// grandparent, depth is 3, and the delegate is returned only when UseForSubSubThreads is
        /// true.
        /// </summary>
        private static RunDelegateDelegate GetThreadRunDelegate(Thread thread)
        {
            int managedId = thread.ManagedThreadId;
            int depth = 1;
            // The loop ends on the -1 of an entry with no parent, or as soon as an id has no live
            // entry. A cycle in parent links would not end it.
            lock (syncRoot)
            while (managedId >= 0)
            {
                DataPerThread dataPerThread = GetDataPerThread(managedId);
                if (dataPerThread != null)
                {
                    if (dataPerThread.RunDelegate != null)
                    {
                        if (!dataPerThread.UseForSubSubThreads && depth > 1)
                            return null;
                        return dataPerThread.RunDelegate;
                    }
                    managedId = dataPerThread.ParentManagedId;
                    depth ++;
                }
                else
                    return null;
            }
            return null;
        }

        /// <summary>Define an action that schould performes with the thread run action. E.g. set HTTP-Session</summary>
        /// <param name="thread">Thread for which the action should be performed</param>
        /// <param name="runDelegate">Action to be performed</param>
        /// <param name="useForSubSubThreads">if <c>true</c> this method is called for every subsubthread created by a new thread. Otherwise this method is only called from threads created from the definition calling thread.</param>
        public static void SetSubThreadRunDelegate(this Thread thread, RunDelegateDelegate runDelegate, bool useForSubSubThreads = true)
        {
            ArgumentChecker.CheckNotNull(thread, "thread");
            // This creates the entry if it is missing. The two property writes that follow are
            // done under syncRoot.
            lock (syncRoot)
            {
                DataPerThread dataPerThread = GetDataPerThread(thread);
                dataPerThread.RunDelegate = runDelegate;
                dataPerThread.UseForSubSubThreads = useForSubSubThreads;
            }
        }

        /// <summary>
        /// Per-thread bookkeeping. The thread is held through a WeakReference, so the cache never
        /// keeps a finished Thread object alive.
        /// </summary>
        sealed class DataPerThread
        {
            private WeakReference thread;
            private int threadManagedId;
            private int parentManagedId;
            private RunDelegateDelegate runDelegate;
            private bool useForSubSubThreads;

            public DataPerThread(Thread thread)
            {
                ArgumentChecker.CheckNotNull(thread, "thread");
                Thread = new WeakReference(thread);
                // -1 means "no parent" and also ends the upward walk in GetThreadRunDelegate.
                ParentManagedId = -1;
                // The id is stored separately so the entry can still be removed by id after the
                // weak target is collected.
                ThreadManagedId = thread.ManagedThreadId;
                UseForSubSubThreads = true;
            }

            public WeakReference Thread
            {
                get
                {
                    return thread;
                }
                private set
                {
                    thread = value;
                }
            }

            /// <summary>
            /// Null once the thread has died or been collected. Callers must not assume a live
            /// Thread.
            /// </summary>
            public Thread RunningThread
            {
                get
                {
                    if (Thread == null || !Thread.IsAlive)
                        return null;
                    return (Thread)Thread.Target;
                }
            }

            public int ThreadManagedId
            {
                get
                {
                    return threadManagedId;
                }
                private set
                {
                    threadManagedId = value;
                }
            }

            public int ParentManagedId
            {
                get
                {
                    return parentManagedId;
                }
                set
                {
                    parentManagedId = value;
                }
            }

            public RunDelegateDelegate RunDelegate
            {
                get
                {
                    return runDelegate;
                }
                set
                {
                    runDelegate = value;
                }
            }

            public bool UseForSubSubThreads
            {
                get
                {
                    return useForSubSubThreads;
                }
                set
                {
                    useForSubSubThreads = value;
                }
            }
        }
    }
}
