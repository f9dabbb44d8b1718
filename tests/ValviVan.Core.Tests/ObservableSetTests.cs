/*
 * Checks that ObservableSet raises PropertyChanged only when its contents change: adding a new
 * item and clearing a non-empty set raise it, while adding a duplicate, removing an absent item or
 * clearing an empty set leave the count unchanged.
 */
using System.ComponentModel;
using ValviVan.Core.Utilities;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class ObservableSetTests
    {
        [Fact]
        public void NotifiesOnlyWhenTheSetChanges()
        {
            var set = new ObservableSet<string>();
            var changes = 0;
            ((INotifyPropertyChanged)set).PropertyChanged += (s, e) => changes++;

            Assert.True(set.Add("a"));
            var afterAdd = changes;
            Assert.True(afterAdd > 0);
            Assert.False(set.Add("a"));
            Assert.False(set.Remove("b"));
            Assert.Equal(afterAdd, changes);

            set.Clear();
            var afterClear = changes;
            Assert.True(afterClear > afterAdd);
            set.Clear();
            Assert.Equal(afterClear, changes);
        }
    }
}
