/*
 * Lists two item delivery targets: Inventory as 0 and Ground as 1.
 */
namespace ValheimTwitch.Configuration
{
    public enum ItemDeliveryMethod
    {
        Inventory = 0,
        Ground = 1
    }
}
