/*
 * Declares three layout categories whose underlying values follow declaration order from zero.
 */
namespace DaldeVia.App.Views;

public enum FormFactor
{
    Compact,
    Medium,
    Expanded,
}
