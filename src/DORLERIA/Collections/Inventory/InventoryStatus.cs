namespace DORLERIA.Collections.Inventory
{
    public enum InventoryStatus
    {
        Closed = 0,
        Ready,
        Closing
    }
}
