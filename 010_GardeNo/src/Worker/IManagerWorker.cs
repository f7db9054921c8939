/*
 * Describes a worker that holds child workers. They can be reached by position or by name, with
 * recursion into nested managers on by default, and can be collected into a name-keyed dictionary
 * with an optional prefix.
 */
using System;
using System.Collections.Generic;
using GardeNo.Utilities;

namespace GardeNo.Worker
{
    public interface IManagerWorker : IWorker, INamed
    {
        Boolean ExecutesChildsAsynchonously { get; }

        Int32 CountWorkers();
        IWorker GetWorker(Int32 index);
        Int32 GetWorkerIndex(IWorker worker);
        IWorker GetWorker(String name, Boolean recurse = true);
        Dictionary<String, IWorker> CollectAllWorkersByName(String prefix = null, Boolean recurse = true, Dictionary<String, IWorker> map = null);
    }
}
