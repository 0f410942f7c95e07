/*
 * Carries audit log search criteria as raw strings, with dates and comma-separated id lists, plus
 * underscore-prefixed typed fields built from them. Init must run after the string properties are
 * set and before the typed fields are read; until then those fields are null. Every conversion is
 * lenient: a bad or missing date leaves its time null, and a bad id entry is dropped, so Init
 * never throws on bad input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Talrato.Fms.Data.CustomModels
{
    public class AuditLogSearchFilter : SearchFilter
    {
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string UserIds { get; set; }
        public string ActionIds { get; set; }
        public string SccIds { get; set; }
        public string Scc5NetIds { get; set; }
        public string MercurySignIds { get; set; }
        public string CsiIds { get; set; }
        public int Status { get; set; }

        // Extra
        public DateTimeOffset? _StartTime { get; set; }
        public DateTimeOffset? _EndTime { get; set; }
        public List<int> _UserIds { get; set; }
        public List<int> _ActionIds { get; set; }
        public List<Guid> _SccIds { get; set; }
        public List<Guid> _Scc5NetIds { get; set; }
        public List<Guid> _MercurySignIds { get; set; }
        public List<Guid> _CsiIds { get; set; }

        /// <summary>
        /// Each list is rebuilt from scratch on every call. The times are overwritten only when the
        /// new string parses; otherwise an earlier value stays.
        /// </summary>
        public void Init()
        {
            try
            {
                // The format needs month first, with a two-digit month and day and a four-digit
                // year, so a single-digit month such as "3" fails. The result is midnight of that
                // day.
                _StartTime = DateTimeOffset.ParseExact(StartDate, "MM/dd/yyyy", CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
            }

            try
            {
                // This is also midnight of the given day, not its end.
                _EndTime = DateTimeOffset.ParseExact(EndDate, "MM/dd/yyyy", CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
            }

            _UserIds = new List<int>();
            // A missing or empty string splits into one empty entry, which fails to convert, so
            // the list ends up empty. For example, "3,x,7" gives 3 and 7.
            var userIds = (UserIds ?? string.Empty).Split(',');
            foreach (var id in userIds)
            {
                try
                {
                    _UserIds.Add(Convert.ToInt32(id));
                }
                catch (Exception ex)
                {
                }
            }

            // Same splitting rule as the user ids. Duplicates are kept, so "5,5" gives two
            // entries.
            _ActionIds = new List<int>();
            var actionIds = (ActionIds ?? string.Empty).Split(',');
            foreach (var id in actionIds)
            {
                try
                {
                    _ActionIds.Add(Convert.ToInt32(id));
                }
                catch (Exception ex)
                {
                }
            }

            // Entries that are not valid GUID strings are skipped, and duplicates are kept. The
            // same holds for the three GUID lists below.
            _SccIds = new List<Guid>();
            var sccIds = (SccIds ?? string.Empty).Split(',');
            foreach (var id in sccIds)
            {
                try
                {
                    _SccIds.Add(Guid.Parse(id));
                }
                catch (Exception ex)
                {
                }
            }

            _Scc5NetIds = new List<Guid>();
            var scc5NetIds = (Scc5NetIds ?? string.Empty).Split(',');
            foreach (var id in scc5NetIds)
            {
                try
                {
                    _Scc5NetIds.Add(Guid.Parse(id));
                }
                catch (Exception ex)
                {
                }
            }

            _MercurySignIds = new List<Guid>();
            var mercurySignIds = (MercurySignIds ?? string.Empty).Split(',');
            foreach (var id in mercurySignIds)
            {
                try
                {
                    _MercurySignIds.Add(Guid.Parse(id));
                }
                catch (Exception ex)
                {
                }
            }

            _CsiIds = new List<Guid>();
            var csiIds = (CsiIds ?? string.Empty).Split(',');
            foreach (var id in csiIds)
            {
                try
                {
                    _CsiIds.Add(Guid.Parse(id));
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
