using System;

namespace DORLERIA.Collections.Abstract
{
    public delegate void ClientStatusEventHandler(object sender, ClientStatusEventArgs e);
}
