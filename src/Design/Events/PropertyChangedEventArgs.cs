/*
 * Carries one change notification: a property name, a ChangeAction, a position and a key. Only
 * this assembly fills the internal fields, after construction; readers get read-only properties.
 */
using System;
using GARRETRA.BI.StoredProcessService.Design;

namespace GARRETRA.BI.StoredProcessService.Design.Events
{
    /// <summary>
    /// Event to fire if the propert of the stored process changes
    /// </summary>
    public sealed class PropertyChangedEventArgs : EventArgs
    {
        internal int m_index;

        public enum ChangeAction
        {
            Add,
            AddRange,
            Clear,
            EndUpdate,
            Insert,
            InsertRange,
            Remove,
            RemoveRange,
            Replace,
            Sorted,
           };

        public String PropertyName
        {
            get { return m_propertyName; }
        }
        public ChangeAction Action
        {
            get { return m_action; }
        }
        public int Index
        {
            get { return m_index; }
        }
        public String Key
        {
            get { return m_key; }
        }

        /// <summary>
        /// Unset fields keep these defaults: empty name and key, Replace action, and an index of 0.
        /// </summary>
        internal String m_propertyName = "";
        internal String m_key = "";
        internal ChangeAction m_action = ChangeAction.Replace;
    }
}
