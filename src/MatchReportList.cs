/*
 * Holds one page of personal match reports with the total count, a more-pages flag and source sync
 * details.
 */
using System;

namespace GarnoRa {
    internal sealed class MatchReportList {
        public PersonalMatch[] Matches; public int Total; public bool HasMore;
        public string SourceStatus; public DateTimeOffset? LastSyncedAt;
    }
}
