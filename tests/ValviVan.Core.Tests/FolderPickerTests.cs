/*
 * Tests FolderPicker with ComdlgFileOpenDialog.Person set to a delegate that receives each dialog
 * shown and returns the typed name, or null to cancel. Dispose resets that delegate to null so it
 * does not carry over to another test, then deletes the temp folder holding Photos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using StandIns;
using ValviVan.Core.Utilities;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class FolderPickerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "picker-" + Guid.NewGuid().ToString("N"));

        public FolderPickerTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(Path.Combine(_dir, "Photos"));
        }

        public void Dispose()
        {
            ComdlgFileOpenDialog.Person = null;
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ThePersonPicksAFolderFromTheOneShown()
        {
            var seen = new List<ComdlgFileOpenDialog.Dialog>();
            // The first answer names a folder that doesn't exist, so the picker shows the dialog
            // again and takes the second answer, Photos.
            var answers = new Queue<string>(new[] { "Nowhere", "Photos" });
            ComdlgFileOpenDialog.Person = dialog =>
            {
                seen.Add(dialog);
                return answers.Dequeue();
            };
            var picker = new FolderPicker { InputPath = _dir, Title = "Pick", OkButtonLabel = "Use", FileNameLabel = "Photos?" };

            Assert.True(picker.ShowDialog());

            var shown = seen[0];
            Assert.Equal(_dir, shown.Folder);
            Assert.True(shown.PickFolders);
            Assert.Equal(new[] { "Pick", "Use", "Photos?" }, new[] { shown.Title, shown.OkButtonLabel, shown.FileNameLabel });
            Assert.Equal("Photos", shown.FileName); // the name box holds what the person typed
            Assert.NotEqual(IntPtr.Zero, shown.Owner); // no owner given: the desktop window
            Assert.Equal(2, seen.Count); // the folder that doesn't exist was refused
            Assert.Equal(Path.Combine(_dir, "Photos"), picker.ResultPath);
            // ResultName holds the full path here, the same as ResultPath.
            Assert.Equal(picker.ResultPath, picker.ResultName);
            Assert.IsType<ValviVan.Core.WindowsShell.Folder>(picker.Result);
        }

        [Fact]
        public void CancelOrAnUnknownStartFolderGiveNull()
        {
            ComdlgFileOpenDialog.Person = dialog => null;
            var picker = new FolderPicker { InputPath = _dir };
            // Cancelling gives null even with throwOnError true, because a cancel is not treated
            // as an error.
            Assert.Null(picker.ShowDialog(throwOnError: true));
            Assert.Null(picker.ResultPath);

            picker.InputPath = Path.Combine(_dir, "missing");
            // A start folder that doesn't exist gives null by default and throws when throwOnError
            // is true.
            Assert.Null(picker.ShowDialog());
            Assert.Equal(unchecked((int)0x80070002), Assert.Throws<System.ComponentModel.Win32Exception>(() => picker.ShowDialog(throwOnError: true)).NativeErrorCode);
        }
    }
}
