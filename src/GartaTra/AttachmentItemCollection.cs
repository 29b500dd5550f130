/*
 * Gives an ICollection view of an attachment control's items without holding any of its own.
 * Indexing, enumeration and copying all read the owner's item grid, Count asks the owner, and Add
 * hands a stream to the owner's upload routine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace GartaTra
{
    public class AttachmentItemCollection : ICollection
    {
        UploadAttachments _parent;
        internal AttachmentItemCollection(UploadAttachments parent)
        {
            this._parent = parent;
        }

        /// <summary>
        /// create an attachment item from a stream without posting a form.
        /// </summary>
        /// <param name="filesize"></param>
        /// <param name="filename"></param>
        /// <param name="stream"></param>
        public void Add(int filesize, String filename, Stream stream)
        {
            // The owner does the upload, so any new item appears in the grid through it.
            this._parent.Upload(filesize, filename, stream);
        }

        public AttachmentItem this[int index]
        {
            get
            {
                return this._parent.ItemsGrid[index];
            }
        }
        public AttachmentItem[] ToArray()
        {
            // Copies into a fresh array, so changes to the result do not touch the grid.
            AttachmentItem[] items = this._parent.ItemsGrid.GetItems();
            AttachmentItem[] newitems = new AttachmentItem[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                newitems[i] = items[i];
            }
            return newitems;
        }

        public void CopyTo(Array array, int index)
        {
            AttachmentItem[] items = this._parent.ItemsGrid.GetItems();
            int length = items.Length;
            for (int i = 0; i < length; i++)
            {
                // Items land at index, index+1 and so on; Array.SetValue throws if the array is
                // too short.
                array.SetValue(items[i], index + i);
            }
        }

        public int Count
        {
            get
            {
                return this._parent.GetAttachmentCount();
            }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            // Locking on the grid's control collection matches the data these members actually
            // read.
            get { return this._parent.ItemsGrid.Controls.SyncRoot; }
        }
        private class ItemEnumerator : IEnumerator
        {
            public IEnumerator _ctrls;

            #region IEnumerator Members

            public object Current
            {
                get
                {
                    object item = this._ctrls.Current;
                    // The cast needs every child of the grid to be an AttachmentItem.
                    return (item == null) ? item : (AttachmentItem)item;
                }
            }

            public bool MoveNext()
            {
                return this._ctrls.MoveNext();
            }

            public void Reset()
            {
                this._ctrls.Reset();
            }

            #endregion
        }

        public IEnumerator GetEnumerator()
        {
            // Each call wraps a new enumerator over the grid's controls, so changing the grid
            // while enumerating follows that collection's rules.
            return new ItemEnumerator() { _ctrls = this._parent.ItemsGrid.Controls.GetEnumerator() };
        }


    }
}
