using System;
using System.Collections.Generic;

namespace ThymeApp
{
    [Serializable]
    public class SmartList<T> : List<T>
    {
        //Specifies the max count of this list.
        public SmartList(int maxCount) : base()
        {
            // A negative maxCount is raised to 0 by the setter.
            this.MaxCount = maxCount;
        }

        //Maximum count of the list.
        int _maxCount;
        public int MaxCount
        {
            get
            {
                return _maxCount;
            }
            set
            {
                //If the new max count is smaller than the current list size, the list is cropped and only the first items are kept.
                if (value < 0) value = 0;
                _maxCount = value;
                while(Count > _maxCount)
                {
                    RemoveAt(Count - 1);
                }
            }
        }

        //In case you want to do something when the list is full.
        public bool IsFull
        {
            get
            {
                return Count >= MaxCount;
            }
        }
        //Number of items that can still be added.
        public int FreeSlots
        {
            get
            {
                return MaxCount - Count;
            }
        }

        #region overrides
        //Only adds items if the list is not at its maximum capacity.
        new public void Add(T item)
        {
            if (!IsFull)
            {
                base.Add(item);
            }
        }
        #endregion overrides
    }
}
