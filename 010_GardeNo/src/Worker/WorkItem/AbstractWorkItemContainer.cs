using System;
using System.Collections.Generic;
using System.Linq;

using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Worker.WorkItem
{
    /// <summary>
    /// Base class for a container of <see cref="AbstractWorkItem"/>s. It also allows
    /// registration of a <see cref="WorkItemStateListener">WorkItemListener</see>.
    /// <para>
    /// It also provides a mechanism to push back <typeparamref name="TWorkItem">work item(s)</typeparamref>. Please check out
    /// <see cref="PushBackWorkItem"/>, <see cref="GetPushBackWorkItemsFor">GetPushBackWorkItemsFor(<i>key</i>)</see>
    /// and <see cref="ClearPushedBackupWorkItems"/> for more information.
    /// </para>
    /// </summary>
    /// <typeparam name="TWorkItem">
    /// The type of the <see cref="AbstractWorkItem">work item</see> for this container
    /// </typeparam>
    public abstract class AbstractWorkItemContainer<TWorkItem> : IWorkItemContainer<TWorkItem> where TWorkItem : AbstractWorkItem
    {
        /// <summary>
        /// Empty array of work items.
        /// </summary>
        private static readonly TWorkItem[] EMPTY_ARRAY = new TWorkItem[0];

        #region fields
        /// <summary>
        /// Fields for this container's mark.
        /// </summary>
        private readonly int mark;
        /// <summary>
        /// Listeners notified about state changes of the work items in this container.
        /// </summary>
        private Action<TWorkItem> workItemStateListener;
        #endregion fields

        #region ctor
        /// <summary>
        /// Creates a new instance of the container.
        /// </summary>
        protected AbstractWorkItemContainer()
        {
            // The mark comes from CounterGenerator, and FireWorkItemChanged treats a mark of 0 as
            // belonging to no container.
            this.mark = CounterGenerator.GenerateCounter();
            // The handler is attached to a static event, so every container sees the state changes
            // of every work item, and nothing shown ever detaches it.
            AbstractWorkItem.WorkItemStateChanged += this.OnWorkItemChanged;
        }
        #endregion ctor

        #region EVENT WorkItemStateListener
        /// <summary>
        /// Event that gets fired whenever any <see cref="AbstractWorkItem">work item</see> of this container changes.
        /// </summary>
        public event Action<TWorkItem> WorkItemStateListener
        {
            // A lock-free add. Delegates never change, so a new combined delegate is built and
            // swapped in only if the field still holds the one it was built from.
            add
            {
                Action<TWorkItem> prev = this.workItemStateListener;
                Action<TWorkItem> curr;
                do
                {
                    curr = prev;
                    var next = (Action<TWorkItem>) Delegate.Combine(curr, value);
                    // If another thread changed the field in the meantime, CompareExchange returns
                    // that newer value and the loop tries again with it, so no concurrent
                    // subscription is lost.
                    prev = System.Threading.Interlocked.CompareExchange(ref this.workItemStateListener, next, curr);
                } while (prev != curr);
            }
            // This mirrors the add accessor. Removing a handler that was never added leaves the
            // delegate as it is, and the swap still succeeds.
            remove
            {
                Action<TWorkItem> prev = this.workItemStateListener;
                Action<TWorkItem> curr;
                do
                {
                    curr = prev;
                    var next = (Action<TWorkItem>)Delegate.Remove(curr, value);
                    prev = System.Threading.Interlocked.CompareExchange(ref this.workItemStateListener, next, curr);
                } while (prev != curr);
            }
        }
        #endregion EVENT WorkItemStateListener

        #region push back support

        /// <summary>
        /// The pushed-back items are kept per key as arrays. Each push builds a new array, so an
        /// array already handed out by GetPushBackWorkItemsFor does not grow afterwards.
        /// </summary>
        private readonly Dictionary<string, TWorkItem[]> pushBackedUpWorkItems = new Dictionary<string, TWorkItem[]>();
        /// <summary>
        /// <para>
        /// Pushes back a <see cref="AbstractWorkItem">work item</see> under the specified key. The work item
        /// will be returned when calling
        /// <see cref="AbstractWorkItemContainer{TWorkItem}.GetPushBackWorkItemsFor">GetPushBackWorkItemsFor(<i>key</i>)</see>.
        /// Afterwards a <see cref="WorkItemPushedBackException"/> is thrown.
        /// </para>
        /// <para>
        /// It is recommended to call <see cref="ClearPushedBackupWorkItems"/> right before
        /// starting processing. This will get rid of all previously pushed back <see cref="AbstractWorkItem">work items
        /// </see> and will allow the push back mechanism to work when it goes across the processing barrier.
        /// </para>
        /// </summary>
        /// <param name="key">
        /// The pushed back work items are stored using this key and can be queried successively
        /// </param>
        /// <param name="workItem">
        /// The work item to be pushed back
        /// </param>
        public virtual void PushBackWorkItem(string key, TWorkItem workItem)
        {
            ArgumentChecker.CheckNotNull(key, "key");
            ArgumentChecker.CheckNotNull(workItem, "workItem");

            // Push-back may be called from items that run in parallel, so every access to the
            // dictionary takes this lock.
            lock (this.pushBackedUpWorkItems)
            {
                TWorkItem[] arr;
                if (this.pushBackedUpWorkItems.TryGetValue(key, out arr))
                {
                    // The Add extension is given -1 as the insert index, which appends the item
                    // after the ones already stored under this key.
                    arr = arr.Add(workItem, -1);
                    this.pushBackedUpWorkItems[key] = arr;
                }
                else
                {
                    arr = new TWorkItem[] { workItem };
                    this.pushBackedUpWorkItems.Add(key, arr);
                }
            }

            // Throwing is part of the contract. WorkItemProcessorWorker catches this exception and
            // treats the item as handled, not as failed, so the caller must never expect this
            // method to return normally.
            throw new WorkItemPushedBackException();
        }


        /// <summary>
        /// <para>
        /// Clears out all previously pushed back <see cref="AbstractWorkItem">work items</see>. Please
        /// check out <see cref="PushBackWorkItem"/> for more information about push back
        /// mechanism.
        /// </para>
        /// <para>
        /// It is recommended to call this right before starting processing which spans across intermittent stops.
        /// This will get rid of all previously pushed back <see cref="AbstractWorkItem">work items</see>
        /// and will allow the push back mechanism to work when it goes across the processing barrier.
        /// </para>
        /// </summary>
        public void ClearPushedBackupWorkItems()
        {
            // Without this reset, items pushed back in an earlier run would be returned again in
            // the next one.
            lock (this.pushBackedUpWorkItems)
            {
                this.pushBackedUpWorkItems.Clear();
            }
        }

        /// <summary>
        /// Retrieves all pushed back <see cref="AbstractWorkItem">work items</see> for a specified
        /// key. Please check out <see cref="PushBackWorkItem"/> for more information.
        /// </summary>
        /// <param name="key">
        /// The unique key, specified when pushing back the work item(s),
        /// to retrieve all work items for
        /// </param>
        /// <returns>
        /// Returns an array of <typeparamref name="TWorkItem"/> that was pushed back or <c>null</c>
        /// if there are no pushed back work items
        /// </returns>
        public TWorkItem[] GetPushBackWorkItemsFor(string key)
        {
            ArgumentChecker.CheckNotNull(key, "key");

            lock (this.pushBackedUpWorkItems)
            {
                TWorkItem[] arr;
                if (this.pushBackedUpWorkItems.TryGetValue(key, out arr))
                {
                    // The stored array itself is returned under the lock. Callers must not change
                    // its contents.
                    return arr;
                }
                else
                {
                    // A key that was never used gives null, not an empty array.
                    return null;
                }
            }
        }
        #endregion

        #region support methods
        /// <summary>
        /// The unique mark of this container, which is transferred to the work items added to it.
        /// </summary>
        protected int Mark
        {
            get
            {
                return this.mark;
            }
        }

        /// <summary>
        /// <para>
        /// Adds the specified <typeparamref name="TWorkItem"/> to the container.
        /// </para>
        /// <para>
        /// Please be aware that a call to this method might <b>not</b> reflect a new
        /// <see cref="AbstractWorkItem">work item</see> but rather a change in its
        /// life cycle. This base class relies on the fact that
        /// <see cref="AbstractWorkItem.WorkItemStateChanged"/> gets triggered
        /// up on every state change of every <see cref="AbstractWorkItem">work item</see>.
        /// Thus, <see cref="AddWorkItem(TWorkItem)"/> might get called multiple times even when
        /// sticking to a proper life cycle.
        /// </para>
        /// <para>
        /// Please keep this in mind when calling <see cref="AddWorkItem(TWorkItem)"/> or overriding
        /// this method!
        /// </para>
        /// </summary>
        /// <param name="workItem">
        /// The <typeparamref name="TWorkItem">work item</typeparamref> to be added
        /// </param>
        protected virtual void AddWorkItem(TWorkItem workItem)
        {
            ArgumentChecker.CheckNotNull(workItem, "workItem");

            // transfer mark
            workItem.Mark = this.mark;
            // throw a WorkItemChanged in all cases since this code gets called whenever a
            // WorkItem enters the container (either due to enqueing or a dequeue exception).
            this.FireWorkItemChanged(workItem);
        }

        /// <summary>
        /// <para>
        /// Removes the specified <typeparamref name="TWorkItem">work item</typeparamref>
        /// from this container.
        /// </para>
        /// <para>
        /// Please be aware that a call to this method might <b>not</b> reflect a removal of a
        /// <see cref="AbstractWorkItem">work item</see> but rather a change in its life
        /// cycle. This base class relies on the fact that
        /// <see cref="AbstractWorkItem.WorkItemStateChanged"/> gets triggered
        /// up on every state change of every <see cref="AbstractWorkItem">work item</see>.
        /// Thus, <see cref="RemoveWorkItem(TWorkItem)"/> might get called multiple times even when
        /// sticking to a proper life cycle.
        /// </para>
        /// <para>
        /// Please keep this in mind when calling <see cref="RemoveWorkItem(TWorkItem)"/> or overriding
        /// this method!
        /// </para>
        /// </summary>
        /// <param name="workItem">
        /// The <typeparamref name="TWorkItem">work item</typeparamref> to be removed
        /// </param>
        protected virtual void RemoveWorkItem(TWorkItem workItem)
        {
            ArgumentChecker.CheckNotNull(workItem, "workItem");

            // remove mark
            workItem.Mark = 0;
        }
        #endregion support methods

        #region IEnumerable<TWorkItem> Members
        /// <summary>
        /// Retrieves a specific <see cref="IWorkItemEnumerator{TWorkItem}"/> for this 
        /// container. Every call of this method <b>must</b> create a new enumerator
        /// instance, since the semantics of <see cref="IEnumerator{T}"/> allows enumerators
        /// to be used multiple times.
        /// </summary>
        /// <returns>
        /// Returns a new fresh <see cref="IWorkItemEnumerator{TWorkItem}"/> instance.
        /// </returns>
        public abstract IWorkItemEnumerator<TWorkItem> CreateEnumerator();

        /// <summary>
        /// IEnumerable&lt;TWorkItem&gt;.GetEnumerator method. In this case there <b>must</b>
        /// be a call to <see cref="CreateEnumerator"/> for every enumeration process.
        /// </summary>
        /// <returns>
        /// Returns a new fresh instance of <see cref="IEnumerator{T}"/> for enumerating
        /// the container
        /// </returns>
        public IEnumerator<TWorkItem> GetEnumerator()
        {
            // A new enumerator is created on every call, so concurrent or repeated foreach loops
            // do not share a position.
            return this.CreateEnumerator();
        }

        /// <summary>
        /// IEnumerable.GetEnumerator method. In this case there <b>must</b>
        /// be a call to <see cref="CreateEnumerator"/> for every enumeration process.
        /// </summary>
        /// <returns>
        /// Returns a new fresh instance of <see cref="System.Collections.IEnumerator"/> for enumerating
        /// the container
        /// </returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion

        /// <summary>
        /// Method for calling the <see cref="WorkItemStateListener"/>.
        /// </summary>
        /// <param name="evt">
        /// The changed <see cref="AbstractWorkItem">work item</see>.
        /// </param>
        private void OnWorkItemChanged(AbstractWorkItem evt)
        {
            // Items of another TWorkItem type arrive through the shared static event as well, and
            // they are dropped here.
            TWorkItem workItem = evt as TWorkItem;
            if (workItem != null)
            {
                this.FireWorkItemChanged(workItem);
            }
        }

        /// <summary>
        /// Convenient method for calling the <see cref="workItemStateListener"/>.
        /// </summary>
        /// <param name="workItem">
        /// The changed <see cref="AbstractWorkItem">work item</see>.
        /// </param>
        protected void FireWorkItemChanged(TWorkItem workItem)
        {
            ArgumentChecker.CheckNotNull(workItem, "workItem");

            // Only events for unmarked items or items marked by this container reach the
            // listeners, so a container does not report another container's items.
            if (workItem.Mark == 0 || workItem.Mark == this.mark)
            {
                // The field is read once into a local copy, so a removal on another thread cannot
                // leave the call with null.
                Action<TWorkItem> listener = this.workItemStateListener;
                if (listener != null)
                {
                    listener(workItem);
                }
            }
        }
    }
}
