using System;

namespace DORLERIA.Changes
{
    public delegate void ChangeSetFilterHandler(object sender, ChangeSetFilterArgs e);
}
