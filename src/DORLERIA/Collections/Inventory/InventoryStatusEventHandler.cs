using System;

namespace DORLERIA.Collections.Inventory
{
    public delegate void InventoryStatusEventHandler(object sender, InventoryStatusEventArgs e);
}
