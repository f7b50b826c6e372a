/*
 * Gathers failure reports for each subject address and classifies subjects by how many distinct
 * issuers reported them. AddReport finds or creates the subject's entry and merges the report's
 * issuers into a set, so repeat reports from the same issuer do not count twice. Failed, Suspect
 * and Summary are computed from the current entries each time they are read; Failed and Suspect
 * are deferred queries over the dictionary.
 */
using System.Collections.Generic;
using System.Linq;

using DRATAVEL.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Messages;


namespace BRIVOTEC.Consensus.Data
{
    public class ReportCollection
    {
        /// <summary>
        /// With the threshold at 1, any subject with one reporter is Failed. Suspect needs at least
        /// one reporter but fewer than 1, so it is always empty.
        /// </summary>
        public const int NumberOfReportRequiredToFail = 1;

        private readonly Dictionary<NetworkAddress, Entry> _reports;


        // The list of addresses that have failed (have been issued enough failure reports).
        public IEnumerable<NetworkAddress> Failed => ValidateFailed();

        public Report[] Summary => ValidateSummary().ToArray();

        /// <summary>
        /// The list of addresses being considered as failed (have some number (n) of failure reports).
        /// </summary>
        public IEnumerable<NetworkAddress> Suspect => ValidateSuspect();


        public ReportCollection()
        {
            _reports = new Dictionary<NetworkAddress, Entry>();
        }


        /// <summary>
        /// Add the given report to the collection.
        /// </summary>
        /// <param name="report"></param>
        /// <returns></returns>
        public bool AddReport(Report report)
        {
            Entry entry = GetEntry(report.Subject);

            // Returns true only if at least one issuer was new for this subject; an entry is still
            // created when the report has no issuers.
            return entry.Add(report);
        }

        #region Helpers:

        private Entry GetEntry(NetworkAddress subject)
        {
            if (!_reports.TryGetValue(subject, out Entry entry))
            {
                entry = new Entry(subject);
                _reports.Add(subject, entry);
            }
            return entry;
        }


        private IEnumerable<Report> ValidateSummary()
        {
            return _reports.Select(e => e.Value.Report);
        }


        private IEnumerable<NetworkAddress> ValidateFailed()
        {
            return _reports.Values.Where(e => NumberOfReportRequiredToFail <= e.Reporters.Count).Select(e => e.Subject);
        }

        private IEnumerable<NetworkAddress> ValidateSuspect()
        {
            return _reports.Values.Where(e => (0 < e.Reporters.Count) && (e.Reporters.Count < NumberOfReportRequiredToFail)).Select(e => e.Subject);
        }
        #endregion Helpers


        #region Entry:

        private class Entry
        {

            public HashSet<NetworkAddress> Reporters { get; }

            public NetworkAddress Subject { get; }

            public Report Report => ValidateReport();


            public Entry(NetworkAddress subject)
            {
                Reporters = new HashSet<NetworkAddress>();
                Subject = subject;
            }


            public bool Add(Report report)
            {
                bool change = false;
                foreach (NetworkAddress address in report.Issuers)
                {
                    // Using |= rather than || means every issuer is added, not only those up to
                    // the first new one.
                    change |= Reporters.Add(address);
                }
                return change;
            }


            private Report ValidateReport()
            {
                // Builds a fresh report from the current reporter set on each read.
                return new Report(Subject, Reporters);
            }
        }
        #endregion Entry
    }
}
