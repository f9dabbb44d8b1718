/*
 * Contract for types that can hand back their content as a boxed object through GetValue.
 */
namespace ValviVan.Core.WindowsPropertySystem
{
    public interface IPropVariantConvertible
    {
        object GetValue();
    }
}
