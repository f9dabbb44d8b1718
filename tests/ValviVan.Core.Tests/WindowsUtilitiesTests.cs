/*
 * Tests WindowsUtilities helpers. They cover protecting a SecureString with a DPAPI scope and
 * reading it back, ordinal comparison of secure strings, and where ShowModal places a dialog
 * relative to its owner and the work area. They also walk owner and parent window chains. The
 * ShowModal helper reads the dialog's bounds once it is shown and closes it with OK, so each
 * placement test only has to compare locations.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ValviVan.Core.Utilities;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class WindowsUtilitiesTests
    {
        [Theory]
        [InlineData(DataProtectionScope.CurrentUser)]
        [InlineData(DataProtectionScope.LocalMachine)]
        public void ProtectedSecureStringUnprotectsToTheSameText(DataProtectionScope scope)
        {
            TestHost.Ensure();
            // The blob must not contain the plain text as UTF-16, and must decrypt with the same
            // scope back to the original text.
            var blob = WindowsUtilities.ToSecureString("pa55 wörd").EncryptSecureString(scope);

            Assert.DoesNotContain("pa55", Encoding.Unicode.GetString(blob));
            Assert.Equal("pa55 wörd", blob.DecryptSecureString(scope).ToInsecureString());
        }

        [Fact]
        public void DecryptSecureStringGivesNullForDataThatDoesNotUnprotect()
        {
            TestHost.Ensure();
            var blob = WindowsUtilities.ToSecureString("secret").EncryptSecureString();
            // Flipping one bit in the middle makes unprotection fail, which gives null rather than
            // an exception; null input gives null in both directions.
            blob[blob.Length / 2] ^= 1;

            Assert.Null(blob.DecryptSecureString());
            Assert.Null(((byte[])null).DecryptSecureString());
            Assert.Null(WindowsUtilities.EncryptSecureString(null));
        }

        [Theory]
        [InlineData("Abc", "aBC", false, false)]
        [InlineData("Abc", "aBC", true, true)]
        [InlineData("Abc", "Ab", true, false)]
        public void EqualsOrdinalComparesTheCharactersOfBothForms(string a, string b, bool ignoreCase, bool expected)
        {
            TestHost.Ensure();
            var secure = WindowsUtilities.ToSecureString(a);

            // The secure-string overload and the plain-string overload must agree.
            Assert.Equal(expected, secure.EqualsOrdinal(WindowsUtilities.ToSecureString(b), ignoreCase));
            Assert.Equal(expected, secure.EqualsOrdinal(b, ignoreCase));
        }

        // The dialog runs modally on its own thread; its bounds are read once it was shown and centered.
        private static Rectangle ShowModal(IntPtr owner)
        {
            var bounds = Rectangle.Empty;
            using (var dialog = new Form { StartPosition = FormStartPosition.Manual, Location = Point.Empty, Size = new Size(200, 100), ShowInTaskbar = false })
            {
                // The bounds are read in a posted call, so the read happens after the Shown
                // handlers have returned; closing with OK then lets ShowModal return.
                dialog.Shown += (_, _) => dialog.BeginInvoke((Action)(() =>
                {
                    bounds = dialog.Bounds;
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                }));

                // A zero owner uses the overload without an owner; otherwise the overload taking a
                // window handle is used.
                Assert.Equal(DialogResult.OK, owner == IntPtr.Zero ? WindowsUtilities.ShowModal(dialog) : WindowsUtilities.ShowModal(dialog, owner));
            }
            return bounds;
        }

        private static Rectangle WorkArea => Screen.PrimaryScreen.WorkingArea;

        [Theory]
        [InlineData(null)]
        [InlineData(true)] // hidden
        public void ShowModalCentersTheFormOnTheWorkAreaWithoutAVisibleOwner(bool? ownerCreated)
        {
            TestHost.Ensure();
            using (var owner = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(WorkArea.X + 10, WorkArea.Y + 10, 300, 200) })
            {
                // The owner's handle exists, but the window is never shown, so it counts as no
                // visible owner.
                owner.CreateControl();

                var bounds = ShowModal(ownerCreated == null ? IntPtr.Zero : owner.Handle);

                // The 200 by 100 dialog is centred on the work area: the centre point minus half
                // the width (100) and half the height (50).
                Assert.Equal(new Point((WorkArea.Left + WorkArea.Right) / 2 - 100, (WorkArea.Top + WorkArea.Bottom) / 2 - 50), bounds.Location);
            }
        }

        /// <summary>
        /// Owner at (100,100), 300 by 200: its centre is (250,200), so the dialog lands at
        /// (150,150). Owner at (-250,-150): the centre (-100,-50) would put the dialog at
        /// (-200,-100), which is pinned to (0,0). From the end, the centre (50,50) gives (-50,0),
        /// but the right and bottom edges must stay inside, so the dialog is pinned to (-200,-100).
        /// </summary>
        [Theory]
        [InlineData(false, 100, 100, 150, 150)]     // on the owner
        [InlineData(false, -250, -150, 0, 0)]       // off the top left: pinned to the work area's top left
        [InlineData(true, -100, -50, -200, -100)]   // off the bottom right (from the work area's end): pinned to it
        public void ShowModalCentersTheFormOnItsVisibleOwnerWithinTheWorkArea(bool fromEnd, int ownerX, int ownerY, int x, int y)
        {
            TestHost.Ensure();
            var origin = fromEnd ? new Point(WorkArea.Right, WorkArea.Bottom) : WorkArea.Location;
            using (var owner = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(origin.X + ownerX, origin.Y + ownerY, 300, 200), ShowInTaskbar = false })
            {
                owner.Show();

                // The expected location is relative to the origin chosen above.
                Assert.Equal(new Point(origin.X + x, origin.Y + y), ShowModal(owner.Handle).Location);
            }
        }

        [Fact]
        public void ShowModalHandsAFailureOfTheDialogToItsCaller()
        {
            TestHost.Ensure();
            var dialog = new Form();
            dialog.Dispose();

            // A disposed form makes the dialog fail, and the ObjectDisposedException reaches the
            // caller rather than being lost.
            Assert.Throws<ObjectDisposedException>(() => WindowsUtilities.ShowModal(dialog));
        }

        [Fact]
        public void GetModalWindowFindsTheDeepestVisibleWindowOwnedByTheOwner()
        {
            TestHost.Ensure();
            using (var owner = new Form { ShowInTaskbar = false })
            using (var dialog = new Form { ShowInTaskbar = false })
            using (var nested = new Form { ShowInTaskbar = false })
            using (var hidden = new Form { ShowInTaskbar = false })
            using (var other = new Form { ShowInTaskbar = false })
            {
                // Ownership runs owner, dialog, nested, hidden, and hidden is then hidden. The
                // deepest visible owned window is nested, and the unrelated form owns nothing, so
                // its result is zero.
                owner.Show();
                dialog.Show(owner);
                nested.Show(dialog);
                hidden.Show(nested);
                hidden.Hide();
                other.Show();

                Assert.Equal((nint)nested.Handle, WindowsUtilities.GetModalWindow(owner.Handle));
                Assert.Equal((nint)0, WindowsUtilities.GetModalWindow(other.Handle));
            }
        }

        [Fact]
        public void ParentWindowsGoUpToTheDesktopAndRootOwnersFollowOwners()
        {
            TestHost.Ensure();
            using (var owner = new Form { ShowInTaskbar = false })
            using (var form = new Form { ShowInTaskbar = false })
            {
                var panel = new Panel();
                var button = new Button();
                panel.Controls.Add(button);
                form.Controls.Add(panel);
                owner.Show();
                form.Show(owner);

                // Parent windows run from the button up through the panel and the form to the
                // desktop; the form's owner is not among them.
                Assert.Equal(new nint[] { panel.Handle, form.Handle, WindowsUtilities.GetDesktopWindow() }, WindowsUtilities.EnumerateParentWindows(button.Handle));
                Assert.True(WindowsUtilities.IsParentWindow(form.Handle, button.Handle));
                Assert.False(WindowsUtilities.IsParentWindow(button.Handle, form.Handle));
                // GetRootWindow stops at the top-level form, while GetRootOwnerWindow follows the
                // owner link on to owner.
                Assert.Equal((nint)form.Handle, WindowsUtilities.GetRootWindow(button.Handle));
                Assert.Equal((nint)owner.Handle, WindowsUtilities.GetRootOwnerWindow(button.Handle));
                Assert.Equal((nint)owner.Handle, WindowsUtilities.GetOwnerWindow(form.Handle));
            }
        }
    }
}
