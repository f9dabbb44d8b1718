using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.Utilities;
using System.Windows.Forms;

namespace ValviVan.Core
{
    /// <summary>
    /// Provides data for the drag-and-drop events. This class cannot be inherited.
    /// </summary>
    public sealed class DragDropTargetEventArgs : EventArgs, IDataObjectFormats
    {
        private OnDemandDataObject _onDemandDataObject;
        /// <summary>
        /// Formats keyed by clipboard format id. Setting the same format again replaces the earlier
        /// bytes.
        /// </summary>
        internal readonly Dictionary<int, byte[]> _formats = new Dictionary<int, byte[]>();

        internal DragDropTargetEventArgs(DragDropTargetEventType type, ShellItem item)
        {
            Type = type;
            Item = item;
            // Every instance gets its own data object, so DataObject is never null.
            DataObject = new ShellDataObject();
        }

        /// <summary>
        /// Gets a <see cref="ValviVan.Core.DragDropTargetEventType"/> for the event.
        /// </summary>
        public DragDropTargetEventType Type { get; }

        /// <summary>
        /// Gets a <see cref="ValviVan.Core.ShellItem"/> used as the drop target.
        /// </summary>
        public ShellItem Item { get; }

        /// <summary>
        /// This must not be null. Gets the <see cref="ShellDataObject"/> under definition.
        /// </summary>
        public ShellDataObject DataObject { get; }

        /// <summary>
        /// May get null if the DataObject is not an OnDemandDataObject instance.
        /// </summary>
        public OnDemandDataObject OnDemandDataObject
        {
            get => _onDemandDataObject;
            internal set
            {
                _onDemandDataObject = value;
                // Keeps the data object's field in step with this property, so both refer to the
                // same on-demand object. Setting null clears both.
                DataObject._onDemandDataObject = value;
            }
        }

        /// <summary>
        /// Gets the current state of the keyboard modifier keys and mouse buttons.
        /// </summary>
        public int KeyState { get; internal set; }

        /// <summary>
        /// Indicates whether or not the data object supports IStream or IStorage.
        /// </summary>
        public bool StreamsAreRealized { get; internal set; }

        /// <summary>
        /// Gets the buffer size.
        /// </summary>
        public int BufferSize { get; internal set; }

        /// <summary>
        /// Gets the x-coordinate of the mouse pointer if <see cref="Type"/> is an enter or a move operation.
        /// </summary>
        public int X { get; internal set; }

        /// <summary>
        /// Gets the y-coordinate of the mouse pointer if <see cref="Type"/> is an enter or a move operation.
        /// </summary>
        public int Y { get; internal set; }

        /// <summary>
        /// Gets the <see cref="DragDropEffects"/> flags for allowed operations from the drag source.
        /// </summary>
        public DragDropEffects AllowedEffect { get; internal set; }

        /// <summary>
        /// Gets or sets the effect that the coder wants to choose between the ones they are allowed to return.
        /// </summary>
        public DragDropEffects Effect { get; set; }

        public IntPtr Hwnd { get; internal set; }

        public int HResult { get; set; }

        /// <summary>
        /// An explicit interface implementation, reachable only through IDataObjectFormats.
        /// </summary>
        void IDataObjectFormats.SetFormat(int format, byte[] bytes)
        {
            // Once an on-demand data object is attached, formats can no longer be added through
            // this path.
            if (_onDemandDataObject != null) throw new ValviVanException("SHB0045: You cannot add format(s) to an OnDemandDataObject using this method.");
            _formats[format] = bytes;
        }
    }
}
