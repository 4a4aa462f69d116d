// Stand-in replacement for the venue's client library (Com.Lmax.Api): the login entry point and
// an in-process stand-in for the venue. The venue's data is a folder on this machine, named by
// the login URL (file:// or a path): instruments.csv, accounts.csv and prices.csv (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Com.Lmax.Api.Account;
using Com.Lmax.Api.OrderBook;

namespace Com.Lmax.Api
{
    /// <summary>
    /// one row of prices.csv
    /// </summary>
    internal sealed class PriceRow
    {
        public long InstrumentId;
        public DateTime Time;
        public decimal Bid, BidQty, Ask, AskQty;
        public decimal? Last;
        public decimal? DailyHigh, DailyLow, PreviousClose;

        /// <summary>
        /// the price the day's figures follow: the last trade, else the bid
        /// </summary>
        public decimal Traded { get { return Last ?? Bid; } }
    }

    internal sealed class AccountRow
    {
        public string User, Password, Currency;
        public long AccountId;
        public decimal Balance;
    }

    /// <summary>
    /// the content of a venue folder
    /// </summary>
    internal sealed class VenueData
    {
        public readonly List<Instrument> Instruments = new List<Instrument>();
        public readonly List<AccountRow> Accounts = new List<AccountRow>();
        public readonly List<PriceRow> Prices = new List<PriceRow>();

        static readonly IFormatProvider s_inv = CultureInfo.InvariantCulture;

        static IEnumerable<string[]> Rows(string _folder, string _file)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(_folder, _file)))
            {
                if (0 == line.Trim().Length || line.StartsWith("#"))
                    continue;
                yield return line.Split(',').Select(s => s.Trim()).ToArray();
            }
        }

        static decimal Dec(string _s) { return decimal.Parse(_s, s_inv); }

        public VenueData(string _folder)
        {
            foreach (string[] r in Rows(_folder, "instruments.csv"))
                Instruments.Add(new Instrument { Id = long.Parse(r[0]), Name = r[1], Symbol = r[2], AssetClass = r[3], Currency = r[4], TickSize = Dec(r[5]), ContractSize = Dec(r[6]) });
            Instruments.Sort((a, b) => a.Id.CompareTo(b.Id));
            foreach (string[] r in Rows(_folder, "accounts.csv"))
                Accounts.Add(new AccountRow { User = r[0], Password = r[1], AccountId = long.Parse(r[2]), Currency = r[3], Balance = Dec(r[4]) });
            foreach (string[] r in Rows(_folder, "prices.csv"))
                Prices.Add(new PriceRow
                {
                    InstrumentId = long.Parse(r[0]),
                    Time = DateTime.Parse(r[1], s_inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                    Bid = Dec(r[2]), BidQty = Dec(r[3]), Ask = Dec(r[4]), AskQty = Dec(r[5]),
                    Last = 6 < r.Length && 0 < r[6].Length ? Dec(r[6]) : (decimal?)null,
                });
            List<PriceRow> sorted = Prices.OrderBy(p => p.Time).ToList();
            Prices.Clear();
            Prices.AddRange(sorted);
            // the day's high and low up to each row, and the last price of the day before
            var days = new Dictionary<long, PriceRow>();
            var closes = new Dictionary<long, decimal>();
            foreach (PriceRow p in Prices)
            {
                PriceRow day;
                if (days.TryGetValue(p.InstrumentId, out day) && day.Time.Date != p.Time.Date)
                {
                    closes[p.InstrumentId] = day.Traded;
                    day = null;
                }
                p.DailyHigh = null == day ? p.Traded : Math.Max(day.DailyHigh.Value, p.Traded);
                p.DailyLow = null == day ? p.Traded : Math.Min(day.DailyLow.Value, p.Traded);
                decimal close;
                p.PreviousClose = closes.TryGetValue(p.InstrumentId, out close) ? close : (decimal?)null;
                days[p.InstrumentId] = p;
            }
        }

        public Instrument Find(long _id)
        {
            return Instruments.FirstOrDefault(i => i.Id == _id);
        }
    }

    /// <summary>
    /// the login entry point
    /// </summary>
    public static class Venue
    {
        /// <summary>
        /// Logs in to the venue whose folder the URL names; demo and live logins are served alike.
        /// The answer comes on a venue thread:
        /// a session, or a failure for a missing folder, an unknown user or a wrong password.
        /// </summary>
        public static void Login(string url, string userName, string password, ProductType productType, OnLogin onLogin, OnFailure onFailure)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                ISession session = null;
                FailureResponse failure = null;
                try
                {
                    string folder = Folder(url);
                    if (null == folder || !Directory.Exists(folder))
                        failure = new FailureResponse("Login failed", string.Format("no venue at {0}", url));
                    else
                    {
                        var data = new VenueData(folder);
                        AccountRow account = data.Accounts.FirstOrDefault(a => a.User == userName);
                        if (null == account || account.Password != password)
                            failure = new FailureResponse("Login failed", "INVALID_CREDENTIALS");
                        else
                            session = new VenueSession(data, account);
                    }
                }
                catch (Exception ex)
                {
                    failure = new FailureResponse("Login failed", ex.Message);
                }
                try
                {
                    if (null != session)
                        onLogin(session);
                    else
                        onFailure(failure);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                }
            });
        }

        static string Folder(string _url)
        {
            if (string.IsNullOrEmpty(_url))
                return null;
            Uri uri;
            if (Uri.TryCreate(_url, UriKind.Absolute, out uri))
                return uri.IsFile ? uri.LocalPath : null;
            return _url;
        }
    }
}
