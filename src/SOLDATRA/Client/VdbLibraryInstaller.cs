/*
 * Checks that the database library is installed and throws an ApplicationException when it is not.
 */
using Common;
using System;

namespace SOLDATRA.Client
{
    public class VdbLibraryInstaller
    {
        public void Install()
        {
            if (!LibraryInstaller.IsLibraryInstalled)
            {
                throw new ApplicationException("E5141-03: SOLDATRA database library unavailable.");
            }
        }
    }

}
