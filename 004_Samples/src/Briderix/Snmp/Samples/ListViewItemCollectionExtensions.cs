/*
 * Returns, as a new array, the items in a ListView's collection whose text and group both match
 * exactly; the array is empty when nothing matches.
 */
using System.Linq;
using System.Windows.Forms;

namespace Briderix.Snmp.Samples
{
    internal static class ListViewItemCollectionExtensions
    {
        public static ListViewItem[] FindItemsWithText(this ListView.ListViewItemCollection collection, string text, ListViewGroup lvGroup)
        {
            return collection.Cast<ListViewItem>().Where(lvi => lvi.Text == text && lvi.Group == lvGroup).ToArray();
        }
    }
}
