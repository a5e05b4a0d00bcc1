/*
 * Marks list items as disabled by painting them in fixed gray colors and reads that state back
 * from the back color alone, so any item with a LightGray back color counts as disabled.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Briderix.Snmp.Samples
{
    static class ListViewItemExtensions
    {
        private static Color DisabledBackColor = Color.LightGray;
        private static Color DisabledForeColor = SystemColors.GrayText;

        public static void Disable(this ListViewItem lvi)
        {
            lvi.BackColor = DisabledBackColor;
            lvi.ForeColor = DisabledForeColor;
        }

        public static bool GetDisabled(this ListViewItem lvi)
        {
            return (lvi.BackColor == DisabledBackColor);
        }
    }
}
