/*
 * List that raises OnPropertyChanged after each change made through its own members. The event's
 * sender is the owning StoredProcess and it carries the property name, an action and a position.
 * Each mutator calls the List<T> member first and notifies second, so handlers see the finished
 * state and a failed base call raises nothing. Notifications are dropped while the owner's
 * _updating flag is set, so OwningSP must be assigned before the first change. Members hide the
 * List<T> ones with new, so changes through a List<T> or interface reference are silent.
 */
using System;
using System.Collections.Generic;

using GARRETRA.BI.StoredProcessService.Design.Events;

namespace GARRETRA.BI.StoredProcessService.Design.Lists
{
    public class EventedList<T> : List<T>
    {
        private StoredProcess _owningSP;
        private string _propertyName;

        /// <summary>
        /// The name passed here is reported in every event until PropertyName is reassigned.
        /// </summary>
        internal EventedList(string propertyName)
        {
            _propertyName = propertyName;
        }

        #region Event Implementation
        /// <summary>
        /// An Event the the list has changed
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs>
            OnPropertyChanged;

        /// <summary>
        /// Event dispatching fuction called each time the collection is changed
        /// </summary>
        private void FirePropertyChangeEvent(string propertyName,
            object owningObj,
            PropertyChangedEventArgs.ChangeAction ctype,
            int index,
            string key)
        {
            // While the owner is updating, changes go unreported and are not replayed later by
            // this class.
            if (OwningSP._updating)
                return;

            // With a local copy, a handler detached between the null check and the call cannot
            // cause a null invocation.
            EventHandler<PropertyChangedEventArgs> propertyChanged = OnPropertyChanged;
            if (propertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs();
                e.m_propertyName = propertyName;
                e.m_action = ctype;
                e.m_index = index;
                e.m_key = key;

                propertyChanged(owningObj, e);
            }
        }

        internal string PropertyName
        {
            get { return _propertyName; }
            set { _propertyName = value; }
        }

        internal StoredProcess OwningSP
        {
            get { return _owningSP; }
            set { _owningSP = value; }
        }

        #endregion

        #region IList Mandatory Methods
        public new T this[int index]
        {
            get { return base[index]; }
            set
            {
                // Replacing an element reports Replace with the written index and no key.
                base[index] = value;
                FirePropertyChangeEvent(
                    PropertyName,
                    OwningSP,
                    PropertyChangedEventArgs.ChangeAction.Replace,
                    index,
                    null);
            }
        }
        #endregion

        #region ICollection Mandatory Members

        public new void Add(T item)
        {
            base.Add(item);
            // Count has already grown, so Count - 1 is the new item's index: adding to a list of 2
            // reports index 2.
            FirePropertyChangeEvent(
            PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.Add,
                Count - 1,
                null);
        }

        public new void AddRange(IEnumerable<T> collection)
        {
            base.AddRange(collection);
            // Reports the last index after insertion: 2 items plus 3 gives index 4. An empty
            // collection still fires, reporting the old last index, or -1 on an empty list.
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.AddRange,
                Count - 1,
                null);
        }

        public new void Clear()
        {
            // Computed before the base clear empties the list: 5 items report 4, and an empty list
            // reports 0 rather than -1.
            int eraseCount = Math.Max(0, Count - 1);
            base.Clear();
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.Clear,
                eraseCount,
                null);
        }

        public new void Insert(int index, T item)
        {
            base.Insert(index, item);
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.Insert,
                index,
                null);
        }

        public new void InsertRange(int index, IEnumerable<T> collection)
        {
            base.InsertRange(index, collection);
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.InsertRange,
                index,
                null);
        }

        public new void Remove(T item)
        {
            // Fires Remove with index -1 whether or not the item was found, as its position is not
            // known here.
            base.Remove(item);
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.Remove,
                -1,
                null);
        }

        public new void RemoveAll(Predicate<T> match)
        {
            // Raises RemoveRange with index -1 even when no element matched the predicate.
            base.RemoveAll(match);
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.RemoveRange,
                -1,
                null);
        }

        public new void RemoveAt(int index)
        {
            // Uses the same Remove action as Remove(T) but carries the removed position.
            base.RemoveAt(index);
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.Remove,
                index,
                null);
        }

        public new void RemoveRange(int index, int count)
        {
            base.RemoveRange(index, count);
            // Only the start index is sent, so handlers cannot learn the count from the event.
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.RemoveRange,
                index,
                null);
        }

        public new void Reverse()
        {
            base.Reverse();
            // Whole-list reordering is reported as Sorted from index 0, like the unranged Sort
            // overloads.
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.Sorted,
                0,
                null);
        }

        public new void Reverse(int index, int count)
        {
            base.Reverse(index, count);
            // Range reorders report their start index; the count is not passed on.
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.Sorted,
                index,
                null);
        }

        public new void Sort()
        {
            base.Sort();
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.Sorted,
                0,
                null);
        }

        public new void Sort(Comparison<T> comparison)
        {
            base.Sort(comparison);
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.Sorted,
                0,
                null);
        }

        public new void Sort(IComparer<T> comparer)
        {
            base.Sort(comparer);
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.Sorted,
                0,
                null);
        }

        public new void Sort(int index, int count, IComparer<T> comparer)
        {
            base.Sort(index, count, comparer);
            FirePropertyChangeEvent(
                PropertyName,
                OwningSP,
                PropertyChangedEventArgs.ChangeAction.Sorted,
                index,
                null);
        }

        #endregion
    }
}
