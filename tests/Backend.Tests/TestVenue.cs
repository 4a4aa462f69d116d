using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

// The plug-ins share one server per process, the registry and the message loop: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// A venue data folder the tests make under their own output folder: EUR/USD (id 1) at a
    /// constant 1.10000 / 1.10020, UK100 (id 2) moving, over two days.
    /// </summary>
    public static class TestVenue
    {
        public static readonly string Folder = Make();
        public static string Url { get { return new Uri(Folder).AbsoluteUri; } }

        static string Make()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "venue");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "instruments.csv"),
                "# id,name,symbol,asset,currency,tick,contract size\n1,EUR/USD,EURUSD,CURRENCY,USD,0.00001,10000\n2,UK100,FTSE,INDEX,GBP,0.1,1\n");
            File.WriteAllText(Path.Combine(folder, "accounts.csv"), "alice,secret,501,USD,10000\nbob,pw,502,USD,5000\ncarol,pw,503,USD,1000\ndave,pw,504,USD,20000\n");
            var lines = new List<string>();
            decimal[][] uk = { new[] { 7600m, 7601m, 7599m, 7602m }, new[] { 7610m, 7612m, 7608m, 7611m } };
            for (int day = 0; day < 2; day++)
                for (int i = 0; i < 4; i++)
                {
                    string t = new DateTime(2024, 1, 2 + day, 10, 0, 0).AddSeconds(30 * i).ToString("yyyy-MM-ddTHH:mm:ssZ");
                    lines.Add(string.Format("1,{0},1.10000,50,1.10020,60,", t));
                    lines.Add(string.Format("2,{0},{1}.0,5,{2}.0,7,{1}.0", t, uk[day][i], uk[day][i] + 1));
                }
            File.WriteAllText(Path.Combine(folder, "prices.csv"), string.Join("\n", lines) + "\n");
            return folder;
        }

        /// <summary>
        /// waits up to 20 s for the condition, pumping messages: the plug-ins call back only then
        /// </summary>
        public static bool WaitFor(Func<bool> _condition)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            while (!_condition())
            {
                if (DateTime.UtcNow > until)
                    return false;
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
