using System;
using System.Collections.ObjectModel;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// A list that callers fill freely until <see cref="MakeReadOnly"/> is called; after that,
    /// every change throws, as the setters of the objects that hold it do.
    /// </summary>
    /// <typeparam name="T">The type of the items.</typeparam>
    public class ImmutableCollection<T> : Collection<T>
    {
        private bool isReadOnly;

        /// <summary>
        /// Makes the collection read-only.
        /// </summary>
        public void MakeReadOnly()
        {
            this.isReadOnly = true;
        }

        protected override void InsertItem(int index, T item)
        {
            this.CheckNotReadOnly();
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            this.CheckNotReadOnly();
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this.CheckNotReadOnly();
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            this.CheckNotReadOnly();
            base.ClearItems();
        }

        private void CheckNotReadOnly()
        {
            if (this.isReadOnly)
            {
                throw new InvalidOperationException("The object is read-only.");
            }
        }
    }
}
