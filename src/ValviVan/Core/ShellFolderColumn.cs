using System.Security;

using ValviVan.Core.Utilities;

using ValviVan.Core.WindowsPropertySystem;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core {
    /// <summary>
    /// A column in a folder.
    /// </summary>
    public class ShellFolderColumn {
        /// <summary>
        /// State keeps its default (no flags) when the key has no property description; otherwise
        /// it starts from the description's column state.
        /// </summary>
        public ShellFolderColumn(PropertyKey key) {
            PropertyKey = key;

            var description = PropertyKey.Description;
            if (description != null) {
                State = description.ColumnState;
            }
        }

        public PropertyKey PropertyKey { get; }

        /// <summary>
        /// Column state (optional, initialized with <see cref="PropertyDescription.ColumnState"/>).
        /// </summary>
        public virtual SHCOLSTATE State { get; set; }

        /// <summary>
        /// Gets or sets whether the <see cref="SHCOLSTATE.SHCOLSTATE_HIDDEN"/>
        /// flag is set in <see cref="State"/>.
        /// </summary>
        public bool IsHidden {
            // Tests only the hidden bit, so other flags in State do not affect the result.
            get { return (State & SHCOLSTATE.SHCOLSTATE_HIDDEN) == SHCOLSTATE.SHCOLSTATE_HIDDEN; }
            set {
                if (value) {
                    // Setting or clearing the hidden bit leaves all other column state flags
                    // untouched.
                    State |= SHCOLSTATE.SHCOLSTATE_HIDDEN;
                } else {
                    State &= ~SHCOLSTATE.SHCOLSTATE_HIDDEN;
                }
            }
        }

        /// <summary>
        /// Prefers the property description's text and falls back to the raw key when there is no
        /// description.
        /// </summary>
        public override string ToString() {
            var description = PropertyKey.Description;

            return (description != null) ? description.ToString() : PropertyKey.ToString();
        }
    }
}
