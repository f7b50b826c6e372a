/*
 * Answers contingent-listing with one status row per contingent returned by the manager, preceded
 * by the record-set descriptor for ContingentStatusResult. When the manager returns no
 * contingents, the reply holds the descriptor and an empty Items list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CUBE4744.Monitoring.Data;
using CUBE4744.Monitoring.Abstract;

using QUASADEX.Database;

namespace CUBE4744.Monitoring.Operations
{
    class ContingentListing : ViewerOperation
    {

        protected override async Task Run()
        {
            IContingentEntry[]   list = await ContingentManager.GetContingents();
            
            Results.Add(RecordSetDescriptorFactory.GetDescriptor(typeof(ContingentStatusResult)));
            Results.Add(ConvertToCollection(list));
        }
        
        /// <summary>
        /// Every entry goes through the shared ConvertToStatusResult, so these rows match the
        /// connect action's row except for IsConnected.
        /// </summary>
        private ContingentStatusCollection ConvertToCollection(IEnumerable<IContingentEntry> list)
        {
            ContingentStatusCollection     collection = new ContingentStatusCollection();
            
            collection.Items = 
                (from i in list
                 select ConvertToStatusResult(i)).ToList();

            return collection;
        }
    }
}
