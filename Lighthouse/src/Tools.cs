/*
 * Holds a message record with a type and text data, plus a helper that exchanges two list entries
 * in place.
 */
using System.Collections.Generic;

namespace Lighthouse {
    public class MessageItem {
        public ulong ICBMCookie;
        public string Type;
        public string Data;
        public bool Single;

        public MessageItem(string type) {
            Type = type;
            Data = "";
        }
    }

    internal struct Tools {
        /// <summary>
        /// Both items are read before either write, so equal indexes leave the list unchanged.
        /// </summary>
        public void ListSwap(IList<object> list, int index1, int index2) {
            object item1 = list[index1];
            object item2 = list[index2];
            list[index1] = item2;
            list[index2] = item1;
        }
    }
}
