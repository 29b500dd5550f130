using System;

namespace GartaTra
{
    /// <summary>
    /// provide / action button click events
    /// </summary>
    public class AttachmentItemEventArgs
    {
        AttachmentItem _item;
        AttachmentItemBehavior _behavior;
        public AttachmentItemEventArgs(AttachmentItem item)
        {
            // Every event must carry a source item.
            if (item == null) throw new ArgumentNullException("item");
            this._item = item;
        }
        /// <summary>
        /// source item
        /// </summary>
        public AttachmentItem Item
        {
            get
            {
                return this._item;
            }
        }
        /// <summary>
        /// indicate expected behavior to the control
        /// </summary>
        public AttachmentItemBehavior Behavior
        {
            get { return this._behavior; }
            set { this._behavior = value; }
        }
    }
}
