/*
 * Item of a list that grows itself. Every entry watches its owning list and tracks whether it is
 * the last element, and when any property of the last entry other than IsLastEntry changes, a
 * factory-made entry is appended so the list ends with a fresh one. Each list change re-checks the
 * flag on every subscribed entry and announces IsLastEntry changes, and an entry that has left the
 * list stops listening. If the list raises no collection-change events, the flag is refreshed only
 * when IsLastEntry is read.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.UI.Controls
{
    /// <summary>
    /// Entry for an element used in grow-lists.
    /// </summary>
    public class GrowEntry : AbstractTO
    {
        private readonly IList mOwningList;
        private bool mIsLastEntry;
        /// <summary>
        /// Records whether the handler is attached, so the change handler only detaches it while it
        /// is still registered.
        /// </summary>
        private bool mEventHandlerRegistered;
        private readonly Func<GrowEntry> mCreateNewEntry;

        public GrowEntry(IList owningList, Func<GrowEntry> createNewEntry)
        {
            ArgumentChecker.CheckNotNull(owningList, "owningList");
            ArgumentChecker.CheckNotNull(createNewEntry, "createNewEntryHandler");

            this.mOwningList = owningList;
            this.mCreateNewEntry = createNewEntry;

            var newEntryNotifier = owningList as INotifyCollectionChanged;
            if (newEntryNotifier != null)
            {
                newEntryNotifier.CollectionChanged += OnOwningListChanged;
                mEventHandlerRegistered = true;
            }
        }

        private void OnOwningListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateIsLast(true);

            // Unsubscribes once this entry is no longer in the list, so the list's event stops
            // holding and updating a removed entry.
            if ( this.mOwningList is INotifyCollectionChanged && !this.mOwningList.Contains(this) && this.mEventHandlerRegistered )
            {
                ((INotifyCollectionChanged)this.mOwningList).CollectionChanged -= this.OnOwningListChanged;
                mEventHandlerRegistered = false;
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            // IsLastEntry is excluded, otherwise announcing the flag itself would append entries.
            // Example: in list [A] with A last, a change to one of A's properties adds B; the list
            // event then tells A it is no longer last, and that IsLastEntry notification skips
            // this branch.
            if ( !propertyName.Equals("IsLastEntry"))
            {
                var wasLast = this.mIsLastEntry;
                if ( wasLast )
                {
                    var newEntry = this.mCreateNewEntry();
                    if ( newEntry != null )
                    {
                        // With an observable list, adding raises the list event before this
                        // returns, so the old last entry has already cleared its flag by then.
                        this.mOwningList.Add(newEntry);
                    }
                }
            }
            base.OnPropertyChanged(propertyName);
        }

        public bool IsLastEntry
        {
            get
            {
                this.UpdateIsLast(false);
                return this.mIsLastEntry;
            }
        }

        private void UpdateIsLast( bool sendNotofication )
        {
            var oldState = this.mIsLastEntry;
            // An empty list, or a list whose last item is another object, gives false; the
            // comparison is by reference.
            if ( this.mOwningList.Count < 1)
            {
                this.mIsLastEntry = false;
            }
            else
            {
                this.mIsLastEntry = this.mOwningList[this.mOwningList.Count - 1] == this;	
            }

            if ( sendNotofication && oldState != mIsLastEntry)
            {
                this.OnPropertyChanged("IsLastEntry");
            }
        }

        /// <summary>
        /// Removes this entry from the owning list.
        /// </summary>
        public void Remove()
        {
            // Unsubscribes before removing, so this entry does not handle the removal event it
            // causes.
            if ( this.mOwningList is INotifyCollectionChanged )
            {
                ((INotifyCollectionChanged)this.mOwningList).CollectionChanged -= this.OnOwningListChanged;
                mEventHandlerRegistered = false;
            }
            this.mOwningList.Remove(this);
        }

        /// <summary>
        /// Same as Remove() but compatible with RoutedEventHandler.
        /// </summary>
        public void Remove(object sender, RoutedEventArgs e)
        {
            this.Remove();
        }

    }
}
