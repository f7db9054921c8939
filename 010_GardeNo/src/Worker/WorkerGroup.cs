using System;
using System.Collections.Generic;
using System.Linq;

using GardeNo.Utilities;

namespace GardeNo.Worker
{
    /// <summary>
    /// Class tracking a bunch of <see cref="IWorker"/>s, each optionally
    /// identified by a role.
    /// </summary>
    public class WorkerGroup : IEnumerable<IWorker>
    {
        readonly List<IWorker> _list = new List<IWorker>();
        readonly Dictionary<string, IWorker> _roles = new Dictionary<string, IWorker>(); 

        /// <summary>
        /// Adds a worker to this worker group and <see cref="OnWorkerAdded">notifies</see> this instance
        /// about the added worker.
        /// </summary>
        /// <typeparam name="T">
        /// The type of the worker to be added
        /// </typeparam>
        /// <param name="worker">
        /// The instance of the worker to be added
        /// </param>
        /// <param name="role">
        /// The role of the worker to be added, i.e <paramref name="worker"/>'s part to be
        /// played in thes process (this works like adding an entry to a <see cref="Dictionary{TKey,TValue}"/>)
        /// </param>
        /// <returns>
        /// Returns the worker passed thru.
        /// </returns>
        public T Add<T>(T worker, string role=null) where T: IWorker
        {
            ArgumentChecker.CheckNotNull(worker, "worker");
            lock(this)
            {
                // A null or whitespace role adds the worker without a role. A role that is already
                // taken makes Dictionary.Add throw before the worker has been added to the list.
                if(!string.IsNullOrWhiteSpace(role))
                {
                    _roles.Add(role, worker);
                }
                _list.Add(worker);
            }
            // The callback runs outside the lock, so overrides can use the group without
            // deadlocking.
            OnWorkerAdded(worker, role);
            return worker;
        }

        /// <summary>
        /// Called after a worker has been added to this group. Sub classes may override it;
        /// the default implementation does nothing.
        /// </summary>
        /// <param name="worker">
        /// The actual worker added
        /// </param>
        /// <param name="role">
        /// The optional role to identify this instance in relation to other instances 
        /// </param>
        protected virtual void OnWorkerAdded(IWorker worker, string role=null)
        {
        }

        /// <summary>
        /// Convenience method for adding the <see cref="IWorker"/>s and roles of another
        /// worker group that are not yet part of this group.
        /// </summary>
        /// <param name="group">
        /// (Additional) collection of workers to be added
        /// </param>
        public void AddAll(WorkerGroup group)
        {
            ArgumentChecker.CheckNotNull(group, "group");
            // This maps each newly added worker to its new role, or to null. OnWorkerAdded is
            // called once per worker after the lock is released.
            Dictionary<IWorker, string> justAdded = new Dictionary<IWorker,string>();
            lock (this)
            {
                foreach(var w in group._list)
                {
                    // List.Contains does a linear search, and it skips workers that are already in
                    // this group.
                    if(!_list.Contains(w))
                    {
                        _list.Add(w);
                        justAdded.Add(w, null);
                    }
                }
                foreach(var r in group._roles.Keys)
                {
                    var iw = group._roles[r];
                    // A role already present keeps its existing worker. A new role can point to a
                    // worker that was already in the list, and it is still reported to
                    // OnWorkerAdded.
                    if(!_roles.ContainsKey(r))
                    {
                        _roles.Add(r, iw);
                        if (justAdded.ContainsKey(iw))
                        {
                            justAdded[iw] = r;
                        }
                        else
                        {
                            justAdded.Add(iw, r);
                        }
                    }
                }
            }
            foreach (var item in justAdded)
            {
                OnWorkerAdded(item.Key, item.Value);
            }
        }
        /// <summary>
        /// Indexed property for getting <see cref="IWorker">workers</see> by their index as add via
        /// <see cref="Add{T}"/>.
        /// </summary>
        public IWorker this[int index]
        {
            get
            {
                // The indexers, GetWorker, Count and the enumerator read under the lock used by
                // Add; the enumerator walks a copy.
                lock(this)
                {
                    return _list[index];
                }
            }
        }

        /// <summary>
        /// Indexed property for getting <see cref="IWorker">workers</see> by their role they played when
        /// instance was added via <see cref="Add{T}"/>.
        /// </summary>
        public IWorker this[string role]
        {
            get
            {
                ArgumentChecker.CheckNotNull(role, "role");
                // An unknown role throws KeyNotFoundException and does not return null.
                lock(this)
                {
                    return _roles[role];
                }
            }
        }

        /// <summary>
        /// Simple helper method that behaves similarly to <code>System.Linq.FirstOrDefault</code>, i.e.
        /// either returns a suitable instance of specified type T or the default value for type
        /// <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">
        /// The type of the instance expected to be retrieved
        /// </typeparam>
        /// <returns></returns>
        public T GetWorker<T>()
        {
            var testType = typeof(T);
            // The first worker in insertion order that has type T is returned. When none matches,
            // the result is null, which fails the cast for a non-nullable value type T.
            lock(this)
            {
                return (T) ((object) _list.FirstOrDefault(testType.IsInstanceOfType));
            }
        }

        /// <summary>
        /// Property for getting the number of workers being added via
        /// <see cref="Add{T}"/>.
        /// </summary>
        public int Count
        {
            get
            {
                lock(this)
                {
                    return _list.Count;
                }
            }
        }

        /// <summary>
        /// Interface method. Not much to tell more.
        /// </summary>
        public IEnumerator<IWorker> GetEnumerator()
        {
            lock(this)
            {
                return _list.ToList().GetEnumerator();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
