namespace ValheimTwitch.Configuration
{
    /// <summary>
    /// Where spawned items go: straight into the inventory or dropped on the ground.
    /// </summary>
    public enum ItemDeliveryMethod
    {
        Inventory,
        Ground
    }
}
