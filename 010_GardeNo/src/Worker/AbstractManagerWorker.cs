using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GardeNo.Utilities;
using GardeNo.Worker.Progress;

namespace GardeNo.Worker
{
    /// <summary>
    /// Base of a worker that owns child workers. Each child is registered with its
    /// <see cref="ParentSettings"/> (role, position, execution modes); how the children run is up to
    /// the derived class. Aborting the manager aborts its children.
    /// </summary>
    /// <typeparam name="T">The type of the child workers.</typeparam>
    public abstract class AbstractManagerWorker<T> : AbstractWorker, IManagerWorker where T : class, IWorker
    {
        private readonly List<T> _workers = new List<T>();
        private readonly List<ParentSettings> _settings = new List<ParentSettings>();
        private readonly WorkerList _workerList;

        protected AbstractManagerWorker(string name = null) : base(name)
        {
            _workerList = new WorkerList(_workers);
        }

        /// <summary>The child workers in their order; a string index finds a child by its name.</summary>
        public WorkerList Workers
        {
            get { return _workerList; }
        }

        /// <summary>Whether the children run at the same time (each on its own thread).</summary>
        public virtual bool ExecutesChildsAsynchonously
        {
            get { return false; }
        }

        public int CountWorkers()
        {
            lock (this) return _workers.Count;
        }

        public T GetWorker(int index)
        {
            lock (this) return _workers[index];
        }

        IWorker IManagerWorker.GetWorker(int index)
        {
            return GetWorker(index);
        }

        /// <summary>The settings a child was registered with.</summary>
        public ParentSettings GetWorkerSettings(int index)
        {
            lock (this) return _settings[index];
        }

        public int GetWorkerIndex(IWorker worker)
        {
            lock (this) return _workers.IndexOf(worker as T);
        }

        public IWorker GetWorker(string name, bool recurse = true)
        {
            foreach (T worker in Snapshot())
            {
                if (worker.Name == name)
                {
                    return worker;
                }

                IManagerWorker manager = worker as IManagerWorker;
                IWorker found = recurse && manager != null ? manager.GetWorker(name, true) : null;
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the children by name (prefixed with <paramref name="prefix"/>); the children of a child
        /// manager are prefixed with "&lt;child name&gt;.".
        /// </summary>
        public Dictionary<string, IWorker> CollectAllWorkersByName(string prefix = null, bool recurse = true, Dictionary<string, IWorker> map = null)
        {
            map = map ?? new Dictionary<string, IWorker>();
            foreach (T worker in Snapshot())
            {
                string name = prefix + worker.Name;
                map[name] = worker;
                IManagerWorker manager = worker as IManagerWorker;
                if (recurse && manager != null)
                {
                    manager.CollectAllWorkersByName(name + ".", true, map);
                }
            }
            return map;
        }

        /// <summary>The index of the first child after <paramref name="start"/> having the role, -1 if none.</summary>
        public int FindFirstWorkerIndexForRole(string role, int start = -1)
        {
            lock (this)
            {
                for (int i = start + 1; i < _settings.Count; i++)
                {
                    if (_settings[i].Role == role)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Puts a child at <paramref name="index"/> (-1 appends it); a child at that place is unregistered.
        /// </summary>
        protected T Set(int index, T worker, string role)
        {
            ArgumentChecker.CheckNotNull(worker, "worker");
            ParentSettings settings = new ParentSettings(this, role);
            worker.RegisterParent(settings);

            lock (this)
            {
                if (index < 0 || index >= _workers.Count)
                {
                    index = _workers.Count;
                    _workers.Add(worker);
                    _settings.Add(settings);
                }
                else
                {
                    _workers[index].UnregisterParent(_settings[index]);
                    _workers[index] = worker;
                    _settings[index] = settings;
                }
                settings.SetWorkerIndex(index);
            }
            return worker;
        }

        /// <summary>The status of this worker with the statuses of all children (recursively).</summary>
        public override TInfoType QueryStatusInfo<TInfoType>()
        {
            TInfoType status = base.QueryStatusInfo<TInfoType>();
            status.ChildWorkerStatus = Snapshot().Select(e => e.QueryStatusInfo<WorkerStatus>()).ToArray();
            return status;
        }

        /// <summary>Removes (and unregisters) all children.</summary>
        protected void Clear()
        {
            lock (this)
            {
                for (int i = 0; i < _workers.Count; i++)
                {
                    _workers[i].UnregisterParent(_settings[i]);
                }
                _workers.Clear();
                _settings.Clear();
            }
        }

        /// <summary>Aborts the children that have not terminated yet, then this worker.</summary>
        public override void Abort(string reason = null)
        {
            foreach (T worker in Snapshot())
            {
                if (!worker.WorkerState.IsTerminated())
                {
                    worker.Abort(reason);
                }
            }
            base.Abort(reason);
        }

        protected override IProgressCalculator CreateProgressCalculator()
        {
            return new SumProgessCalculator(this);
        }

        protected T[] Snapshot()
        {
            lock (this) return _workers.ToArray();
        }

        /// <summary>The child workers of a manager worker.</summary>
        public class WorkerList : ReadOnlyCollection<T>
        {
            internal WorkerList(IList<T> workers) : base(workers)
            {
            }

            /// <summary>The child with the name, null if none.</summary>
            public T this[string name]
            {
                get { return this.FirstOrDefault(e => e.Name == name); }
            }
        }
    }
}
