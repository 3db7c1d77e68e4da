using System;
using System.Xml.Serialization;
using BranoTor.Lists;
using BranoTor.Objects;
namespace BranoTor.ScheduleConflictExceptions
{
    /// <summary>
    /// Exception used when the new item is conflicted. Also may include the old item in case it has to be reverted.
    /// </summary>
    public class OriginalConflictException : Exception
    {
        /// <summary>
        /// Same shape as ConflictException but a separate type, so a catch for one does not catch
        /// the other.
        /// </summary>
        public ScheduleItem oldItem;
        public ScheduleItem newItem;

        /// <summary>
        /// oldItem stays null with this constructor.
        /// </summary>
        public OriginalConflictException(ScheduleItem item)
        {
            newItem = item;
        }

        public OriginalConflictException(ScheduleItem oldItem, ScheduleItem newItem)
        {
            this.oldItem = oldItem;
            this.newItem = newItem;
        }
    }
}
