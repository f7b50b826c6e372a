using System;

namespace DORLERIA.Namespaces
{
    public delegate void NamespaceEventHandler(object sender, NamespaceEventArgs e);
}
