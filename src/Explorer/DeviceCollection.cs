/*
 * Read-only typed list of DeviceInfo that the explorer fills through the internal Add. Add skips
 * any value that is already present by Equals, so callers can index, search and copy the list but
 * cannot change it.
 */
using System.Collections;

namespace Lanvarel.MSTAR.Explorer
{
    public class DeviceCollection : ReadOnlyCollectionBase
    {
        public DeviceInfo this[int index]
        {
            get { return (DeviceInfo)InnerList[index]; }
        }

        public bool Contains(DeviceInfo value)
        {
            return InnerList.Contains(value);
        }

        public void CopyTo(DeviceInfo[] array, int index)
        {
            InnerList.CopyTo(array, index);
        }

        public int IndexOf(DeviceInfo value)
        {
            return InnerList.IndexOf(value);
        }

        /// <summary>
        /// Returns -1 instead of an index when an equal entry already exists, and leaves the list
        /// unchanged.
        /// </summary>
        internal int Add(DeviceInfo value)
        {
            foreach (DeviceInfo info in InnerList)
            {
                if (value.Equals(info))
                {
                    return -1;
                }
            }
            return InnerList.Add(value);
        }
    }
}
