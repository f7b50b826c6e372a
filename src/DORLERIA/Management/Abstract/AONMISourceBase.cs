/*
 * Base for management sources that answer query events. The constructor hooks ProcessQuery, which
 * parses the query with MIQueryAnalyzer and lets the subclass's Query fill a new MIResult. It then
 * completes the event.
 */
using System;

using MIF.Abstract;
using MIF.Converters;


namespace DORLERIA.Management.Abstract
{
    // M5296-03: base of all DORLERIA MISources
    internal abstract class AONMISourceBase
        : MISourceBase
    {
        public AONMISourceBase()
            : base()
        {
            AddHandler<QueryEvent>(ProcessQuery);
        }

        protected abstract MIF.MIResult Query(MIF.MIResult result, MIF.Converters.MIQueryAnalyzer qa);

        private void ProcessQuery(QueryEvent e)
        {
            Exception exception;
            MIF.MIQuery query;
            MIQueryAnalyzer qa;
            MIF.MIResult result;

            exception= null;

            query= e.Parameters;
            qa= new MIQueryAnalyzer(query);
            result= new MIF.MIResult();

            try
            {
                result= Query(result, qa);
            }
            catch (Exception ex)
            {
                exception= ex;
            }

            // An exception from Query is not rethrown. The event still gets the empty starting
            // result and completes with that exception.
            e.Result= result;
            e.Complete(exception);
        }
    }
}
