// Declared because Synchronization/IdleTaskOptions.cs imports this namespace; no type of the
// library lives in it.
namespace ValviVan.Core.Diagnostics
{
}
