/*
 * Queue entry pairing an action code with either an item or a suit, whichever constructor was
 * used; result starts at zero.
 */
using System.Windows;
using DBModel;
using System.Windows.Controls;

namespace miderix
{
    public class NTQVQueueItem
    {
        public int action = 0;
        public TItem item = null;
        public TSuit suit = null;
        public int result = 0;

        public NTQVQueueItem(TItem item, int action)
        {
            this.action = action;
            this.item = item;
            result = 0;
        }

        public NTQVQueueItem(TSuit suit, int action)
        {
            this.action = action;
            this.suit = suit;
            result = 0;
        }
    }
}
