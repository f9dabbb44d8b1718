/*
 * Carries a query-status request for a group of command identifiers, keeping one flag per
 * identifier in two parallel lists, plus optional command text and an HRESULT result. The
 * constructor sets HResult to E_NOTIMPL, so a request counts as unhandled until a handler sets
 * another value. SetFlags finds the identifier's position and writes the flag at that same index
 * in _flags.
 */
using System;
using System.Collections.Generic;
using ValviVan.Core.WindowsShell;
using HRESULT = ShellN.HRESULT;

namespace ValviVan.Core
{
    public sealed class CommandQueryStatusEventArgs : EventArgs
    {
        internal readonly List<int> _identifiers = new List<int>();
        internal readonly List<OLECMDF> _flags = new List<OLECMDF>();

        internal CommandQueryStatusEventArgs()
        {
            HResult = HRESULT.E_NOTIMPL;
        }

        public ShellFolder Folder { get; internal set; }

        public Guid Group { get; internal set; }

        public IReadOnlyList<int> Identifiers => _identifiers.AsReadOnly();

        public IReadOnlyList<OLECMDF> Flags => _flags.AsReadOnly();

        public OLECMDTEXTF? RequiredCommandTextType { get; internal set; }

        public OLECMDTEXTF CommandTextType { get; set; }

        public string CommandText { get; set; }

        public int HResult { get; set; }

        public void SetFlags(int identifier, OLECMDF flags)
        {
            // Only the first occurrence of a repeated identifier is updated, and _flags must
            // already hold an entry at that index, or the indexer throws.
            var index = _identifiers.FindIndex(i => i == identifier);
            if (index < 0)
            {
                // An identifier that was not part of the request is rejected, not added.
                throw new ArgumentException(null, nameof(identifier));
            }

            _flags[index] = flags;
        }
    }
}
