/*
 * Keyed list that raises OnPropertyChanged after each change made through its own members. The
 * event's sender is the owning StoredProcess and it carries the list's property name. Each mutator
 * calls the KeyedList member first and notifies second, so handlers see the finished state and a
 * base call that throws raises no event. OwningSP must be set before the first change, because the
 * dispatcher reads its _updating flag. Members hide the base ones with new, so calls through a
 * KeyedList reference are silent.
 */
using System;
using GARRETRA.BI.Metadata;
using GARRETRA.BI.StoredProcessService.Design.Events;

namespace GARRETRA.BI.StoredProcessService.Design.Lists
{
    /// <summary>
    /// An evented keyed list
    /// </summary>
    /// <typeparam name="K"></typeparam>
    /// <typeparam name="V"></typeparam>
    public class EventedKeyedList<K, V> : KeyedList<K, V>
    {
        private StoredProcess _owningSP;
        private string _propertyName;

        /// <summary>
        /// Internal, so only this assembly creates these lists; the name given here is reported in
        /// every event until PropertyName is reassigned.
        /// </summary>
        internal EventedKeyedList(string propertyName)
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
            // While the owner is updating, changes are simply not reported, and this class does
            // not replay them later.
            if (OwningSP._updating)
                return;

            // The local copy keeps the null check and the invocation on the same delegate, even if
            // a subscriber detaches between them.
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

        new public V this[K key]
        {
            get
            {
                // Reads through TryGetValue and ignores its bool, so an absent key returns
                // whatever TryGetValue puts in res and does not raise an error here.
                V res;
                TryGetValue(key, out res);
                return res;
            }
            set
            {
                // Presence is tested before writing so the event can tell Replace from Add; keyed
                // events carry index -1 and the key's ToString text.
                if (ContainsKey(key))
                {
                    base[key] = value;
                    FirePropertyChangeEvent(
                        PropertyName,
                        OwningSP,
                        PropertyChangedEventArgs.ChangeAction.Replace,
                        -1,
                        key.ToString());
                }
                else
                {
                    base[key] = value;
                    FirePropertyChangeEvent(
                       PropertyName,
                       OwningSP,
                       PropertyChangedEventArgs.ChangeAction.Add,
                       -1,
                       key.ToString());
                }
            }
        }
        #endregion

        #region ICollection Mandatory Methods

        new public void Add(K key, V value)
        {
            base.Add(key, value);
            FirePropertyChangeEvent(
               PropertyName,
               OwningSP,
               PropertyChangedEventArgs.ChangeAction.Add,
               -1,
               key.ToString());
        }

        new public void Clear()
        {
            base.Clear();
            FirePropertyChangeEvent(
               PropertyName,
               OwningSP,
               PropertyChangedEventArgs.ChangeAction.Clear,
               -1,
               null);
        }

        new public void Remove(K key)
        {
            base.Remove(key);
            FirePropertyChangeEvent(
               PropertyName,
               OwningSP,
               PropertyChangedEventArgs.ChangeAction.Clear,
               -1,
               key.ToString());
        }

        /// <summary>
        /// Position-based removal reports the index it was given and a null key, unlike the
        /// key-based members.
        /// </summary>
        new public void RemoveAt(int index)
        {
            base.RemoveAt(index);
            FirePropertyChangeEvent(
               PropertyName,
               OwningSP,
               PropertyChangedEventArgs.ChangeAction.Clear,
               index,
               null);
        }

        #endregion
    }
}
