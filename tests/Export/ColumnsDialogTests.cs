/*
 * Checks the tri-state link between the dialog's address box and its four part boxes. Checking one
 * part makes the address box indeterminate and leaves the other parts alone. Setting the address
 * box to unchecked clears every part, and checking it sets all four.
 */
using System.Windows.Forms;
using PeldaZo.AutoTraq.Dialogs;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.Export
{
    /// <summary>
    /// The address parts of the columns dialog (a window: test.sh gives the tests a display).
    /// </summary>
    public class ColumnsDialogTests
    {
        [Fact]
        public void AddressFollowsItsPartsAndSetsThemAll()
        {
            using (var dialog = new CustomizeColumnsDialog())
            {
                dialog.chkAddressCity.Checked = true;
                Assert.Equal(CheckState.Indeterminate, dialog.chkAddress.CheckState);
                Assert.Equal(new[] { false, true, false, false }, new[] { dialog.chkAddressStreet.Checked, dialog.chkAddressCity.Checked, dialog.chkAddressState.Checked, dialog.chkAddressZip.Checked });

                // At this point the address box is indeterminate, so it is moved to Unchecked
                // through CheckState. The later Checked = true then goes from Unchecked to
                // checked.
                dialog.chkAddress.CheckState = CheckState.Unchecked;
                Assert.False(dialog.chkAddressCity.Checked);
                dialog.chkAddress.Checked = true;
                Assert.Equal(new[] { true, true, true, true }, new[] { dialog.chkAddressStreet.Checked, dialog.chkAddressCity.Checked, dialog.chkAddressState.Checked, dialog.chkAddressZip.Checked });
            }
        }
    }
}
